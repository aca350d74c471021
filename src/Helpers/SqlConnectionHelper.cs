/*
 * Wraps SqlConnectionStringBuilder and SqlConnection for the connection screens. It builds a
 * connection string from separate fields, checks that a string parses and names both a server and
 * a database, and reads those two names back. It can also open a live connection and report either
 * success or the error text. Only TestConnection contacts a server; the other methods just parse.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseStructureCompare.Helpers
{
    public class SqlConnectionHelper
    {
        /// <summary>
        /// Test database connection
        /// </summary>
        public static bool TestConnection(string connectionString, out string message)
        {
            try
            {
                // The constructor parses the string, so a malformed one fails here and lands in
                // the catch below instead of throwing to the caller.
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    
                    // Get server version
                    string serverVersion = connection.ServerVersion;
                    string database = connection.Database;
                    string server = connection.DataSource;

                    // ServerVersion and Database are read while the connection is still open,
                    // before the using block closes it.
                    message = $"Connection successful!\nServer: {server}\nDatabase: {database}\nSQL Server Version: {serverVersion}";
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including bad credentials, an unreachable server or a connect
                // timeout, comes back as false with the exception text; the method does not throw.
                message = $"Connection failed:\n{ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Validate connection string format
        /// </summary>
        public static bool ValidateConnectionString(string connectionString, out string error)
        {
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                error = "Connection string cannot be empty";
                return false;
            }

            try
            {
                // This only parses and contacts no server. Example: "Server=db1" parses but has no
                // Initial Catalog, so the method returns false with "Database name is required".
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
                
                // Basic validation
                if (string.IsNullOrWhiteSpace(builder.DataSource))
                {
                    error = "Server name is required";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(builder.InitialCatalog))
                {
                    error = "Database name is required";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Unknown keywords or malformed key/value syntax make the builder throw, and that
                // is reported as a format error.
                error = $"Invalid connection string format: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Build connection string from components
        /// </summary>
        public static string BuildConnectionString(
            string server, 
            string database, 
            bool integratedSecurity, 
            string username = null, 
            string password = null,
            int timeout = 30)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = database,
                IntegratedSecurity = integratedSecurity,
                ConnectTimeout = timeout
            };

            // With integrated security, the username and password arguments are ignored, so no
            // credentials go into the string.
            if (!integratedSecurity)
            {
                builder.UserID = username;
                builder.Password = password;
            }

            // The builder quotes values as needed, so a password that contains a semicolon stays a
            // single value.
            return builder.ConnectionString;
        }

        /// <summary>
        /// Get database name from connection string
        /// </summary>
        public static string GetDatabaseName(string connectionString)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
                // A string with no database gives an empty string, not "Unknown"; "Unknown" comes
                // only from a parse error.
                return builder.InitialCatalog;
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Get server name from connection string
        /// </summary>
        public static string GetServerName(string connectionString)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
                // Same rule as GetDatabaseName: an empty result means no server was given, and
                // "Unknown" means the string did not parse.
                return builder.DataSource;
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
