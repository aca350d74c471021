/*
 * Records the outcome of schema migration runs in two history tables in the target database: one
 * header row per run and one row per migrated object. SaveBatch first calls
 * EnsureHistoryTablesExist, then writes the header and its detail rows inside a single
 * transaction. GetBatches and GetBatchDetails read them back and first ask HistoryTablesExist,
 * returning an empty list when the history has never been written. Each method opens and closes
 * its own connection from the connection string it is given, and the class holds no state between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DatabaseStructureCompare.Models;

namespace DatabaseStructureCompare.Services
{
    /// <summary>
    /// Stateless, so one instance can serve any number of databases; every public method takes the
    /// connection string of the database to act on.
    /// </summary>
    public class MigrationHistoryService
    {
        /// <summary>
        /// Can be called any number of times: each CREATE is guarded by IF NOT EXISTS on sys.tables
        /// in the dbo schema, so existing tables and their rows are left as they are.
        /// </summary>
        public void EnsureHistoryTablesExist(string connectionString)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                // BatchId has no default and must be supplied by the caller. The counts, duration
                // and flags default to 0 and ExecutedAt defaults to the server time.
                string createBatch = @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = '_MigrationBatch' AND schema_id = SCHEMA_ID('dbo'))
BEGIN
    CREATE TABLE [dbo].[_MigrationBatch] (
        [BatchId]         NVARCHAR(64)   NOT NULL PRIMARY KEY,
        [ExecutedAt]      DATETIME       NOT NULL DEFAULT GETDATE(),
        [ExecutedBy]      NVARCHAR(128)  NULL,
        [SourceServer]    NVARCHAR(256)  NULL,
        [SourceDatabase]  NVARCHAR(256)  NULL,
        [TargetServer]    NVARCHAR(256)  NULL,
        [TargetDatabase]  NVARCHAR(256)  NULL,
        [TotalChanges]    INT            NOT NULL DEFAULT 0,
        [SuccessCount]    INT            NOT NULL DEFAULT 0,
        [FailureCount]    INT            NOT NULL DEFAULT 0,
        [SkippedCount]    INT            NOT NULL DEFAULT 0,
        [Status]          NVARCHAR(64)   NULL,
        [DurationMs]      FLOAT          NOT NULL DEFAULT 0,
        [UsedTransaction] BIT            NOT NULL DEFAULT 0,
        [RolledBack]      BIT            NOT NULL DEFAULT 0,
        [Notes]           NVARCHAR(MAX)  NULL
    )
END";

                // Each detail row belongs to a batch through the foreign key on BatchId, so a
                // detail cannot be inserted before its batch header exists.
                string createDetail = @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = '_MigrationDetail' AND schema_id = SCHEMA_ID('dbo'))
BEGIN
    CREATE TABLE [dbo].[_MigrationDetail] (
        [DetailId]    NVARCHAR(64)   NOT NULL PRIMARY KEY,
        [BatchId]     NVARCHAR(64)   NOT NULL,
        [ObjectName]  NVARCHAR(512)  NULL,
        [ObjectType]  NVARCHAR(128)  NULL,
        [Script]      NVARCHAR(MAX)  NULL,
        [Success]     BIT            NOT NULL DEFAULT 0,
        [Message]     NVARCHAR(MAX)  NULL,
        [DurationMs]  FLOAT          NOT NULL DEFAULT 0,
        [ExecutedAt]  DATETIME       NOT NULL DEFAULT GETDATE(),
        CONSTRAINT [FK__MigrationDetail_Batch]
            FOREIGN KEY ([BatchId]) REFERENCES [dbo].[_MigrationBatch]([BatchId])
    )
END";

                // The batch table has to be created first, because the detail table's foreign key
                // references it and its CREATE would fail otherwise.
                using (SqlCommand cmd = new SqlCommand(createBatch, conn))
                    cmd.ExecuteNonQuery();

                using (SqlCommand cmd = new SqlCommand(createDetail, conn))
                    cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Throws on a null batch. Any exception from the inserts rolls back the whole batch and is
        /// rethrown to the caller.
        /// </summary>
        public void SaveBatch(string connectionString, MigrationBatch batch)
        {
            if (batch == null) throw new ArgumentNullException("batch");

            // This runs on a connection of its own, before the transaction below. Created tables
            // therefore stay even if the inserts later roll back.
            EnsureHistoryTablesExist(connectionString);

            // A blank or whitespace id is replaced by a GUID in "N" format: 32 hex digits with no
            // dashes, which fits the 64-character key column.
            string batchId = string.IsNullOrWhiteSpace(batch.BatchId)
                ? Guid.NewGuid().ToString("N")
                : batch.BatchId;
            // Written back so the caller can use the id afterwards, for example to pass it to
            // GetBatchDetails.
            batch.BatchId = batchId;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // Header and details share one transaction, so readers see a batch either complete
                // with all its details or not at all.
                using (SqlTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        // Insert batch header
                        string insertBatch = @"
INSERT INTO [dbo].[_MigrationBatch]
    ([BatchId],[ExecutedAt],[ExecutedBy],[SourceServer],[SourceDatabase],
     [TargetServer],[TargetDatabase],[TotalChanges],[SuccessCount],[FailureCount],
     [SkippedCount],[Status],[DurationMs],[UsedTransaction],[RolledBack],[Notes])
VALUES
    (@BatchId,@ExecutedAt,@ExecutedBy,@SourceServer,@SourceDatabase,
     @TargetServer,@TargetDatabase,@TotalChanges,@SuccessCount,@FailureCount,
     @SkippedCount,@Status,@DurationMs,@UsedTransaction,@RolledBack,@Notes)";

                        using (SqlCommand cmd = new SqlCommand(insertBatch, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@BatchId",         batchId);
                            // ExecutedAt is always sent, so the column's GETDATE() default never
                            // applies; an unset DateTime on the model is stored as it is.
                            cmd.Parameters.AddWithValue("@ExecutedAt",      batch.ExecutedAt);
                            // Null strings are sent as DBNull.Value so they reach SQL Server as
                            // NULL; a plain null parameter value would not be sent at all and the
                            // INSERT would fail.
                            cmd.Parameters.AddWithValue("@ExecutedBy",      (object)batch.ExecutedBy ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@SourceServer",    (object)batch.SourceServer ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@SourceDatabase",  (object)batch.SourceDatabase ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@TargetServer",    (object)batch.TargetServer ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@TargetDatabase",  (object)batch.TargetDatabase ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@TotalChanges",    batch.TotalChanges);
                            cmd.Parameters.AddWithValue("@SuccessCount",    batch.SuccessCount);
                            cmd.Parameters.AddWithValue("@FailureCount",    batch.FailureCount);
                            cmd.Parameters.AddWithValue("@SkippedCount",    batch.SkippedCount);
                            cmd.Parameters.AddWithValue("@Status",          (object)batch.Status ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@DurationMs",      batch.DurationMs);
                            cmd.Parameters.AddWithValue("@UsedTransaction", batch.UsedTransaction);
                            cmd.Parameters.AddWithValue("@RolledBack",      batch.RolledBack);
                            cmd.Parameters.AddWithValue("@Notes",           (object)batch.Notes ?? DBNull.Value);
                            cmd.ExecuteNonQuery();
                        }

                        // Insert detail rows
                        if (batch.Details != null)
                        {
                            foreach (MigrationDetail detail in batch.Details)
                            {
                                string insertDetail = @"
INSERT INTO [dbo].[_MigrationDetail]
    ([DetailId],[BatchId],[ObjectName],[ObjectType],[Script],[Success],[Message],[DurationMs],[ExecutedAt])
VALUES
    (@DetailId,@BatchId,@ObjectName,@ObjectType,@Script,@Success,@Message,@DurationMs,@ExecutedAt)";

                                using (SqlCommand cmd = new SqlCommand(insertDetail, conn, transaction))
                                {
                                    // As with the batch, a blank id gets a fresh GUID. Unlike the
                                    // batch id, it is not written back to detail.DetailId.
                                    string detailId = string.IsNullOrWhiteSpace(detail.DetailId)
                                        ? Guid.NewGuid().ToString("N") : detail.DetailId;

                                    cmd.Parameters.AddWithValue("@DetailId",    detailId);
                                    // Every detail row gets the batch id settled above. This
                                    // satisfies the foreign key even when the detail's own batch
                                    // reference differs or is empty.
                                    cmd.Parameters.AddWithValue("@BatchId",     batchId);
                                    cmd.Parameters.AddWithValue("@ObjectName",  (object)detail.ObjectName ?? DBNull.Value);
                                    cmd.Parameters.AddWithValue("@ObjectType",  (object)detail.ObjectType ?? DBNull.Value);
                                    string script = detail.Script;
                                    // Long scripts are cut in code, not by the NVARCHAR(MAX)
                                    // column. A 10,000-character script is stored as its first
                                    // 8,000 characters, then a line break and the "-- [truncated]"
                                    // marker.
                                    if (script != null && script.Length > 8000)
                                        script = script.Substring(0, 8000) + "\r\n-- [truncated]";
                                    cmd.Parameters.AddWithValue("@Script",      (object)script ?? DBNull.Value);
                                    cmd.Parameters.AddWithValue("@Success",     detail.Success);
                                    cmd.Parameters.AddWithValue("@Message",     (object)detail.Message ?? DBNull.Value);
                                    cmd.Parameters.AddWithValue("@DurationMs",  detail.DurationMs);
                                    cmd.Parameters.AddWithValue("@ExecutedAt",  detail.ExecutedAt);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        // Commit is reached only after the header and every detail row have been
                        // inserted without error.
                        transaction.Commit();
                    }
                    catch
                    {
                        // Undo every insert of this call, then rethrow with "throw;" so the caller
                        // sees the original exception and stack trace.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns all batch headers, newest ExecutedAt first, without their details.
        /// </summary>
        public List<MigrationBatch> GetBatches(string connectionString)
        {
            List<MigrationBatch> result = new List<MigrationBatch>();

            // On a database where nothing was ever saved, the query below would fail on the
            // missing table, so an empty list is returned instead.
            if (!HistoryTablesExist(connectionString))
                return result;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string sql = @"
SELECT [BatchId],[ExecutedAt],[ExecutedBy],[SourceServer],[SourceDatabase],
       [TargetServer],[TargetDatabase],[TotalChanges],[SuccessCount],[FailureCount],
       [SkippedCount],[Status],[DurationMs],[UsedTransaction],[RolledBack],[Notes]
FROM [dbo].[_MigrationBatch]
ORDER BY [ExecutedAt] DESC";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Nullable text columns come back as "" rather than null. A batch saved
                        // with a null Notes therefore reads back with Notes == "". BatchId and the
                        // NOT NULL numeric and flag columns are converted directly.
                        result.Add(new MigrationBatch
                        {
                            BatchId          = reader["BatchId"].ToString(),
                            ExecutedAt       = Convert.ToDateTime(reader["ExecutedAt"]),
                            ExecutedBy       = reader["ExecutedBy"]      == DBNull.Value ? "" : reader["ExecutedBy"].ToString(),
                            SourceServer     = reader["SourceServer"]    == DBNull.Value ? "" : reader["SourceServer"].ToString(),
                            SourceDatabase   = reader["SourceDatabase"]  == DBNull.Value ? "" : reader["SourceDatabase"].ToString(),
                            TargetServer     = reader["TargetServer"]    == DBNull.Value ? "" : reader["TargetServer"].ToString(),
                            TargetDatabase   = reader["TargetDatabase"]  == DBNull.Value ? "" : reader["TargetDatabase"].ToString(),
                            TotalChanges     = Convert.ToInt32(reader["TotalChanges"]),
                            SuccessCount     = Convert.ToInt32(reader["SuccessCount"]),
                            FailureCount     = Convert.ToInt32(reader["FailureCount"]),
                            SkippedCount     = Convert.ToInt32(reader["SkippedCount"]),
                            Status           = reader["Status"]          == DBNull.Value ? "" : reader["Status"].ToString(),
                            DurationMs       = Convert.ToDouble(reader["DurationMs"]),
                            UsedTransaction  = Convert.ToBoolean(reader["UsedTransaction"]),
                            RolledBack       = Convert.ToBoolean(reader["RolledBack"]),
                            Notes            = reader["Notes"]           == DBNull.Value ? "" : reader["Notes"].ToString()
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the detail rows of one batch in ExecutedAt order, oldest first. An unknown or
        /// null batchId matches nothing and gives an empty list.
        /// </summary>
        public List<MigrationDetail> GetBatchDetails(string connectionString, string batchId)
        {
            List<MigrationDetail> result = new List<MigrationDetail>();

            // Only the batch table is checked here, on the assumption that the detail table was
            // created along with it.
            if (!HistoryTablesExist(connectionString))
                return result;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string sql = @"
SELECT [DetailId],[BatchId],[ObjectName],[ObjectType],[Script],
       [Success],[Message],[DurationMs],[ExecutedAt]
FROM [dbo].[_MigrationDetail]
WHERE [BatchId] = @BatchId
ORDER BY [ExecutedAt]";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    // The id is passed as a parameter, not spliced into the SQL text, so its
                    // content cannot change the query.
                    cmd.Parameters.AddWithValue("@BatchId", batchId);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The selected BatchId column is not copied onto the objects. As
                            // above, NULL text columns are read back as "".
                            result.Add(new MigrationDetail
                            {
                                DetailId    = reader["DetailId"].ToString(),
                                ObjectName  = reader["ObjectName"]  == DBNull.Value ? "" : reader["ObjectName"].ToString(),
                                ObjectType  = reader["ObjectType"]  == DBNull.Value ? "" : reader["ObjectType"].ToString(),
                                Script      = reader["Script"]       == DBNull.Value ? "" : reader["Script"].ToString(),
                                Success     = Convert.ToBoolean(reader["Success"]),
                                Message     = reader["Message"]  == DBNull.Value ? "" : reader["Message"].ToString(),
                                DurationMs  = Convert.ToDouble(reader["DurationMs"]),
                                ExecutedAt  = Convert.ToDateTime(reader["ExecutedAt"])
                            });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reports whether the batch table exists in the dbo schema. Any exception, such as a
        /// malformed connection string, an unreachable server or a permission error, is swallowed
        /// and reported as false.
        /// </summary>
        public bool HistoryTablesExist(string connectionString)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(
                        "SELECT COUNT(1) FROM sys.tables WHERE name = '_MigrationBatch' AND schema_id = SCHEMA_ID('dbo')", conn))
                    {
                        // COUNT(1) returns 0 or 1 here, because table names are unique within a
                        // schema.
                        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                    }
                }
            }
            catch { return false; }
        }
    }
}
