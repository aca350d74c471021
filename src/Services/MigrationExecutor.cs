/*
 * Runs a generated SQL script against a target database batch by batch and records each batch in a
 * MigrationResult. Execute splits the script on GO lines through SplitBatches. It then either
 * simulates every batch or executes them on one SqlConnection, optionally inside a single
 * transaction. Batches carrying the generator's SKIPPED or manual-review markers are counted apart
 * from successes and failures, and these three counters decide the final Status text. On a failed
 * batch, GetErrorHint and GetBatchPreview add explanatory lines to the progress callback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text;
using DatabaseStructureCompare.Models;

namespace DatabaseStructureCompare.Services
{
    public class MigrationExecutor
    {
        /// <summary>
        /// Map common SQL Server error messages to a short, human-readable hint
        /// so the UI/log explains *why* a batch failed (not just the raw message).
        /// </summary>
        private static string GetErrorHint(string errorMessage, string batchSql)
        {
            // Checks run in order and the first match wins, so a message that reports a syntax
            // error and also mentions a timeout gets the syntax hint. Null means no match, and the
            // caller then prints no hint line.
            if (string.IsNullOrEmpty(errorMessage)) return null;

            // SQL Server parse error caused by non-ASCII characters in definitions.
            if (errorMessage.IndexOf("Incorrect syntax near", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Collects up to five distinct characters above the ASCII range that are not
                // letters or digits, in the order they appear, for example U+2014 ('—') for an
                // em-dash. Letters and digits of any script are passed over.
                var nonAscii = new List<string>();
                string script = batchSql ?? "";
                foreach (char c in script)
                {
                    if (c > 127 && !char.IsLetterOrDigit(c))
                    {
                        string info = $"U+{(int)c:X4} ('{c}')";
                        if (!nonAscii.Contains(info)) nonAscii.Add(info);
                        if (nonAscii.Count >= 5) break;
                    }
                }
                if (nonAscii.Count > 0)
                    return "Script contains non-ASCII characters that SQL Server cannot parse: " + string.Join(", ", nonAscii) + ". Common causes: em-dash (—), smart-quotes (“”), or Thai characters inside a comment line. Check the SP/View definition in the source database.";
                // Reached when the syntax error comes from a batch that has no such characters.
                return "SQL syntax error. Check for special/Unicode characters or missing keywords in the script.";
            }

            if (errorMessage.IndexOf("There is already an object named", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Object already exists in target database. The DROP step may have been skipped — verify that the object is not encrypted (WITH ENCRYPTION) in the target.";

            if (errorMessage.IndexOf("Must declare the scalar variable", StringComparison.OrdinalIgnoreCase) >= 0)
                return "SQL Server could not parse an earlier part of this batch, causing '@variable' declarations to be missed. Fix the syntax error reported above this line first.";

            if (errorMessage.IndexOf("Cannot drop the procedure", StringComparison.OrdinalIgnoreCase) >= 0 ||
                errorMessage.IndexOf("Cannot drop the view", StringComparison.OrdinalIgnoreCase) >= 0 ||
                errorMessage.IndexOf("Cannot drop the function", StringComparison.OrdinalIgnoreCase) >= 0)
                return "DROP failed — the object may be referenced by another object or there is a permission issue. Review dependencies before applying.";

            // This is a case-insensitive substring test, so any message containing the word gets
            // the timeout hint.
            if (errorMessage.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Execution timed out. Increase the Timeout setting or run on a less-loaded server.";

            return null;
        }

        /// <summary>
        /// First ~120 characters of the batch, skipping comment-outs, for log context.
        /// </summary>
        private static string GetBatchPreview(string batch)
        {
            if (string.IsNullOrWhiteSpace(batch)) return "(empty batch)";
            // Line endings are normalised first so that CRLF and LF scripts split the same way.
            var lines = batch.Replace("\r\n", "\n").Split('\n');
            foreach (var line in lines)
            {
                var t = line.Trim();
                // Returns the first line that is neither blank nor a "--" comment. A 200-character
                // line comes back as its first 120 characters plus "...", and a batch holding only
                // comments and blank lines gives the fixed placeholder.
                if (t.Length > 0 && !t.StartsWith("--"))
                {
                    const int max = 120;
                    return t.Length <= max ? t : t.Substring(0, max) + "...";
                }
            }
            return "(comment-only batch)";
        }

        /// <summary>
        /// Detect whether a batch is one of our SKIPPED comment-outs (high-risk or requires
        /// manual review). Looks for the SKIPPED markers emitted by SqlScriptGenerator.
        /// Returns true if the batch should be counted as skipped, not executed.
        /// </summary>
        private static bool IsSkippedBatch(string batch)
        {
            if (string.IsNullOrWhiteSpace(batch)) return false;
            // Upper-casing makes the marker test case-insensitive. A marker anywhere in the batch,
            // even inside a string literal, counts the whole batch as skipped.
            string upper = batch.ToUpperInvariant();
            return upper.Contains("SKIPPED:") ||
                   upper.Contains("MANUAL INTERVENTION REQUIRED") ||
                   upper.Contains("MANUAL REVIEW REQUIRED");
        }

        /// <summary>
        /// Split a SQL script into batches by the GO keyword on its own line.
        /// </summary>
        public static List<string> SplitBatches(string script)
        {
            if (string.IsNullOrWhiteSpace(script))
                return new List<string>();

            // CRLF becomes LF before the split, so the TrimEnd below only removes a trailing CR
            // that had no LF after it.
            var lines = script.Replace("\r\n", "\n").Split('\n');
            var batches = new List<string>();
            var sb = new StringBuilder();

            foreach (var rawLine in lines)
            {
                var line = rawLine.TrimEnd('\r');
                // Only a line that is exactly GO, in any letter case, separates batches; "GO 5", "
                // GO" or "GO -- note" stay inside the batch as text.
                if (line.Equals("GO", StringComparison.OrdinalIgnoreCase))
                {
                    batches.Add(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    // AppendLine adds Environment.NewLine, so every batch text ends with a line
                    // break.
                    sb.AppendLine(line);
                }
            }
            if (sb.Length > 0)
                batches.Add(sb.ToString());

            // Whitespace-only batches are dropped, so back-to-back GO lines or a trailing GO add
            // nothing. Example: "A\nGO\nGO\nB" yields two batches, A and B.
            return batches.Where(b => !string.IsNullOrWhiteSpace(b)).ToList();
        }

        public MigrationResult Execute(string script, SyncOptions options,
            string targetConnectionString = null, Action<string> onProgress = null)
        {
            var result = new MigrationResult
            {
                BatchId = Guid.NewGuid().ToString("N"),
                ExecutedAt = DateTime.Now,
                UsedTransaction = options?.UseTransaction ?? true,
                RolledBack = false,
                Status = options?.PreviewOnly == true ? "PreviewOnly" : "Pending"
            };

            var batches = SplitBatches(script);
            // TotalChanges is the number of batches left after empty ones are removed, not a count
            // of schema objects.
            result.TotalChanges = batches.Count;

            // Count what happens per batch. Skipped = batches our generator commented out
            // (high-risk / requires manual review). These must NOT count as successfully
            // executed, otherwise the run looks like a full success when it actually skipped
            // table recreation, lossy ALTERs, etc.
            int successCount = 0;
            int failureCount = 0;
            int skippedCount = 0;

            // Preview mode or a missing target connection string touches no database: every batch
            // is only classified and reported.
            if (options?.PreviewOnly == true || string.IsNullOrWhiteSpace(targetConnectionString))
            {
                int index = 0;
                foreach (var batch in batches)
                {
                    index++;
                    bool isSkipped = IsSkippedBatch(batch);
                    string statusText = isSkipped ? "skipped (preview)" : "simulated";
                    onProgress?.Invoke($"Batch {index}/{batches.Count}: {statusText}");
                    var detail = new MigrationDetail
                    {
                        ObjectName = $"Batch#{index}",
                        ObjectType = "SQL",
                        Script = batch,
                        ExecutedAt = DateTime.Now,
                        DurationMs = 0
                    };
                    if (isSkipped)
                    {
                        detail.Success = false;
                        detail.Message = "Preview - skipped (high-risk or requires manual review)";
                        skippedCount++;
                    }
                    else
                    {
                        detail.Success = true;
                        detail.Message = "Preview - not executed";
                        successCount++;
                    }
                    result.Details.Add(detail);
                }
                result.SuccessCount = successCount;
                result.FailureCount = failureCount;
                result.Notes = skippedCount > 0
                    ? $"{skippedCount} item(s) skipped - require manual intervention"
                    : null;
                // No failures can occur in this branch, so the outcome depends on skips alone.
                // Three batches with one skipped give successCount 2 and PreviewPartial, and all
                // three skipped give AllSkipped. No skips, including an empty script, give
                // PreviewSuccess.
                result.Status = failureCount == 0 && skippedCount == 0 ? "PreviewSuccess"
                              : failureCount == 0 && successCount == 0 ? "AllSkipped"
                              : "PreviewPartial";
                return result;
            }

            using (var conn = new SqlConnection(targetConnectionString))
            {
                // Open sits outside the try below, so a connection error is not recorded in the
                // result and propagates to the caller.
                conn.Open();

                SqlTransaction tx = null;
                // Null options run in a transaction, as UsedTransaction above says.
                if (options?.UseTransaction ?? true)
                {
                    tx = conn.BeginTransaction();
                    result.UsedTransaction = true;
                    onProgress?.Invoke("Transaction started");
                }

                int index = 0;
                // sw times the whole run for result.DurationMs, while each batch also gets its own
                // stopwatch.
                var sw = Stopwatch.StartNew();

                try
                {
                    foreach (var batch in batches)
                    {
                        index++;
                        bool isSkipped = IsSkippedBatch(batch);
                        onProgress?.Invoke($"Executing batch {index}/{batches.Count}...");
                        var detail = new MigrationDetail
                        {
                            ObjectName = $"Batch#{index}",
                            ObjectType = "SQL",
                            Script = batch,
                            ExecutedAt = DateTime.Now
                        };

                        try
                        {
                            using (var cmd = new SqlCommand(batch, conn))
                            {
                                // Each command must be enlisted in the open transaction; SqlClient
                                // rejects a command on a connection with a pending local
                                // transaction when its Transaction is not set.
                                if (tx != null)
                                    cmd.Transaction = tx;
                                cmd.CommandType = CommandType.Text;
                                // A zero or negative TimeoutSeconds, or no options, falls back to
                                // 60 seconds per batch.
                                cmd.CommandTimeout = options?.TimeoutSeconds > 0 ? options.TimeoutSeconds : 60;

                                var stepSw = Stopwatch.StartNew();
                                // Skipped batches are sent to the server too; only their count and
                                // message differ from those of an executed batch.
                                int affected = cmd.ExecuteNonQuery();
                                stepSw.Stop();

                                detail.DurationMs = stepSw.Elapsed.TotalMilliseconds;

                                // Skipped batches did NOT actually execute — count them as skipped,
                                // not successfully executed, so the result is honest.
                                if (isSkipped)
                                {
                                    detail.Success = false;
                                    detail.Message = $"Skipped - requires manual intervention (rows affected: {affected})";
                                    skippedCount++;

                                    onProgress?.Invoke($"Batch {index} skipped (high-risk or requires manual review)");
                                }
                                else
                                {
                                    detail.Success = true;
                                    detail.Message = $"Executed OK, rows affected: {affected}";
                                    successCount++;
                                }
                            }
                        }
                        catch (Exception exStep)
                        {
                            // A failed batch records zero duration because the step stopwatch is
                            // never read on this path.
                            detail.DurationMs = 0;
                            detail.Success = false;
                            detail.Message = exStep.Message;
                            failureCount++;

                            string hint = GetErrorHint(exStep.Message, batch);
                            string preview = GetBatchPreview(batch);
                            onProgress?.Invoke($"Batch {index} failed: {exStep.Message}");
                            if (!string.IsNullOrEmpty(hint))
                                onProgress?.Invoke($"  >> Hint: {hint}");
                            onProgress?.Invoke($"  >> Script preview: {preview}");

                            // The detail is added here because both the return and the continue
                            // below bypass the add at the end of the loop body.
                            result.Details.Add(detail);

                            if (tx != null)
                            {
                                try
                                {
                                    // Rollback undoes every earlier batch run in this transaction.
                                    // A rollback error is swallowed so that the result is still
                                    // returned, with RolledBack left false.
                                    tx.Rollback();
                                    result.RolledBack = true;
                                    onProgress?.Invoke("Transaction rolled back");
                                }
                                catch { }

                                // With a transaction, the first failure ends the run. Later
                                // batches are neither executed nor added to Details, and Status is
                                // RolledBack even when the rollback itself threw.
                                result.Status = "RolledBack";
                                result.FailureCount = failureCount;
                                result.SuccessCount = successCount;
                                result.Notes = skippedCount > 0
                                    ? $"{skippedCount} item(s) were skipped before failure"
                                    : null;
                                sw.Stop();
                                result.DurationMs = sw.Elapsed.TotalMilliseconds;
                                return result;
                            }

                            // Not in transaction -> continue with next
                            continue;
                        }

                        result.Details.Add(detail);
                    }

                    if (tx != null)
                    {
                        // Commit is reached only when no batch failed, because any failure inside
                        // a transaction has already returned.
                        tx.Commit();
                        onProgress?.Invoke("Transaction committed");
                    }

                    sw.Stop();
                    result.DurationMs = sw.Elapsed.TotalMilliseconds;
                    result.SuccessCount = successCount;
                    result.FailureCount = failureCount;

                    // Notes mention only skips; failures show in FailureCount and in the per-batch
                    // details. Example without a transaction: four batches with one failed and one
                    // skipped give PartialFail, because failures are checked before skips below.
                    if (skippedCount > 0)
                    {
                        result.Notes = $"{skippedCount} high-risk item(s) skipped - require manual intervention";
                    }

                    // Distinguish: real failures, everything skipped (nothing actually ran),
                    // or a successful run that still skipped some risky items.
                    if (failureCount > 0)
                        result.Status = "PartialFail";
                    else if (successCount == 0 && skippedCount > 0)
                        result.Status = "AllSkipped";
                    else if (skippedCount > 0)
                        result.Status = "SuccessWithSkips";
                    else
                        result.Status = "Success";

                    return result;
                }
                catch (Exception ex)
                {
                    // Reached for errors outside the per-batch handler, such as Commit throwing.
                    // One extra failure is counted for that error, and RolledBack is set whenever
                    // the Rollback line does not throw.
                    try
                    {
                        tx?.Rollback();
                        result.RolledBack = true;
                    }
                    catch { }

                    result.Status = "Failed";
                    result.Notes = ex.Message;
                    result.FailureCount = failureCount + 1;
                    result.SuccessCount = successCount;
                    sw.Stop();
                    result.DurationMs = sw.Elapsed.TotalMilliseconds;
                    return result;
                }
                finally
                {
                    // Closes the connection on every return path, after which the using block
                    // disposes it.
                    conn.Close();
                }
            }
        }
    }
}
