using System;
using System.Data.SqlClient;
using System.IO;
using SqlServerStandIn;
using Xunit;

namespace DatabaseStructureCompare.Tests
{
    /// <summary>
    /// The two SQL Server stand-ins the README starts, hosted in the test process: the STD server
    /// on the port the shipped settings name, and a customer server on a free port.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public const string StdPassword = "<STD_PASSWORD>";
        public const string CustomerPassword = "<CUSTOMER_PASSWORD>";

        public Engine StdEngine { get; private set; }
        public Engine CustomerEngine { get; private set; }
        private TdsListener _std, _customer;

        public string CustomerServer => "127.0.0.1," + _customer.Port;

        public StandIns()
        {
            StdEngine = Load("std.sql", "STDSRV");
            CustomerEngine = Load("customer.sql", "BRANCH1");
            StartStd();
            _customer = Listen(CustomerEngine, 0);
        }

        public static Engine Load(string script, string name)
        {
            var engine = new Engine();
            engine.State.ServerName = name;
            engine.RunScript(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, script)));
            return engine;
        }

        public static TdsListener Listen(Engine engine, int port)
        {
            var listener = new TdsListener(engine, port);
            listener.Start();
            return listener;
        }

        // The STD server's port comes from the shipped App.config (StdServer).
        public void StartStd() => _std = Listen(StdEngine, int.Parse(ZallaRix.Properties.Settings.Default.StdServer.Split(',')[1]));

        public void StopStd()
        {
            _std.Dispose();
            // Pooled connections would still answer for a stopped server.
            SqlConnection.ClearAllPools();
        }

        /// <summary>Types the customer server's login into the main window and presses Connect.</summary>
        public static void Connect(System.Windows.Forms.Form form, string server, string user = "sa", string password = CustomerPassword)
        {
            form.Show();
            Ui.Find<System.Windows.Forms.TextBox>(form, "txtCustomerServer").Text = server;
            Ui.Find<System.Windows.Forms.TextBox>(form, "txtCustomerUser").Text = user;
            Ui.Find<System.Windows.Forms.TextBox>(form, "txtCustomerPassword").Text = password;
            Ui.Click(form, "btnConnectCustomer");
        }

        public string Customer(string database) => new SqlConnectionStringBuilder
        {
            DataSource = CustomerServer, InitialCatalog = database, UserID = "sa", Password = CustomerPassword, ConnectTimeout = 10
        }.ConnectionString;

        public void Dispose()
        {
            _std.Dispose();
            _customer.Dispose();
        }
    }

    [CollectionDefinition("SQL Server stand-ins")]
    public sealed class StandInCollection : ICollectionFixture<StandIns> { }
}
