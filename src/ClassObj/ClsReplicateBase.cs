/*
 * Polls a control database for replication jobs and, for each job, copies every source table whose
 * schema-qualified name matches the job's pattern into a destination database. Go's timer loop
 * calls ReplicateNow. ReplicateNow scripts each matching table from the source with SMO, replays
 * that script on the destination to rebuild the table, and then bulk-copies all rows. It records
 * one result row per table in a DataTable that is reused for each job. Once a job's tables are
 * done, the rows are bulk-inserted into the control database and AdvanceToNextTime moves the job's
 * next run time forward. Errors go to ClsErrorReporting and never end the polling loop.
 */
namespace kmSqlReplicate.ClassObj;

using Dapper;
using kmCommonLibsCore;
using kmSqlReplicate.DataObjClasses;
using log4net;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Base replication class which attempts to replicate tables between databases.
/// </summary>
internal class ClsReplicateBase
{
    /// <summary>
    /// Main method to start the next update test.
    /// </summary>
    internal void Go()
    {
        // One Random instance serves the whole loop, so each sleep gets a fresh jitter value.
        Random r = new();
        DateTimeOffset dt_AllScanGo = DateTimeOffset.Now;
        // The first pass waits 5 seconds under a debugger and 45 seconds otherwise; later passes
        // wait 15 seconds.
        DateTimeOffset dt_NextScanGo = dt_AllScanGo.AddSeconds(System.Diagnostics.Debugger.IsAttached ? 5 : 45);

        //Check for updates every 15 seconds...
        while (Program.exitNow == false)
        {
            //the idea is to sleep inbetween most loop passes so the server
            //isnt abused...
            if (dt_NextScanGo < DateTimeOffset.Now)
            {
                ReplicateNow();
                dt_AllScanGo = DateTimeOffset.Now;
                // The next pass is timed from when this pass finished, not from when it started,
                // so a slow pass never causes an immediate back-to-back run.
                dt_NextScanGo = dt_AllScanGo.AddSeconds(15);
            }
            // A short random sleep means Program.exitNow is checked roughly every 0.75–1.5
            // seconds, so shutdown waits at most about that long once a pass has returned.
            System.Threading.Thread.Sleep(r.Next(750, 1500));
        }
    }

    /// <summary>
    /// Method to replication tables.  
    /// </summary>
    private void ReplicateNow()
    {
        // The outer catch covers loading the jobs, opening the control connection and listing
        // source tables, so a failure there ends the whole pass and skips the remaining jobs.
        try
        {
            // The work table is created once per pass and cleared per job; its column names must
            // match dbo.tbMain2 because the bulk copy below maps them by name.
            DataTable dtResults = InitWorkTable();
            using SqlConnection cn = new("Server=replication-sql.example;Database=sysReplication;Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;");
            // Dapper opens and closes the still-closed connection for this call, and with buffered
            // set to true all job rows are read before the loop starts.
            List<dynamic> repJobs = [.. cn.Query("dbo.[GetReplicationJobs]", null, null, true, null, System.Data.CommandType.StoredProcedure)];

            // The control connection is opened explicitly because BeginTransaction further down
            // requires an open connection.
            cn.Open();

            foreach (dynamic itm in repJobs)
            {
                // Clearing here keeps each job's result rows from carrying into the next job's
                // insert.
                dtResults.Clear();

                string sCnFrom = $"Server={itm.FromServer.ToString()};Database={itm.FromDatabase.ToString()};Integrated Security=SSPI;TrustServerCertificate=True;";

                //list of Tables to Check...
                string sSqlTables = "Select *, Schema_Name(Schema_ID) + '.' + [name] [TableAndSchemaName], @@SERVERNAME [ServerName], DB_Name() [DatabaseName], Schema_Name(Schema_ID) [SchemaName], [name] [TableName] From sys.Tables Where [type_desc]='USER_TABLE'";
                using (SqlConnection cnList = new(sCnFrom))
                {
                    List<dynamic> sourceTables = [.. cnList.Query(sSqlTables)];

                    foreach (dynamic sourceTable in sourceTables)
                    {
                        // FromTable is used as a case-insensitive, unanchored regular expression
                        // against "schema.name", so "Sales" matches both dbo.Sales and
                        // dbo.SalesArchive, while "^dbo\." selects every dbo table.
                        if (Regex.IsMatch(sourceTable.TableAndSchemaName, itm.FromTable, RegexOptions.IgnoreCase))
                        {
                            DataRow dr = dtResults.NewRow();
                            dr["repMasterID"] = Convert.ToInt64(itm.repMasterID);
                            dr["ServerName"] = sourceTable.ServerName.ToString();
                            dr["DatabaseName"] = sourceTable.DatabaseName.ToString();
                            dr["SchemaName"] = sourceTable.SchemaName.ToString();
                            dr["TableName"] = sourceTable.TableName.ToString();
                            dtResults.Rows.Add(dr);
                        }
                    }
                }

                try
                {
                    // A SortedDictionary enumerates by ascending key, so the scripts run in the
                    // order of the DBScriptEnums byte values, not in the order written here.
                    SortedDictionary<byte, ScriptingOptions> scriptingOptionObjects = new()
                    {
                        { (byte)DBScriptEnums.DropObj, new ScriptingOptions() { Default = true, ScriptDrops = true, IncludeIfNotExists = true } },
                        { (byte)DBScriptEnums.Create, new ScriptingOptions() { Default = true, NoIdentities = false, ScriptDrops = false, ScriptOwner = false, NoFileGroup = false, NoIndexPartitioningSchemes = true, NoTablePartitioningSchemes = true, DriDefaults = true } },
                        { (byte)DBScriptEnums.Index, new ScriptingOptions() { Default = false, DriPrimaryKey = true, Indexes = true, ScriptOwner = false, NoFileGroup = false, NoIndexPartitioningSchemes = true, NoTablePartitioningSchemes = true, ScriptForCreateDrop = true } },
                        { (byte)DBScriptEnums.Permissions, new ScriptingOptions() { Default = false, Permissions = true } }
                    };

                    using (SqlConnection cnFrom = new(sCnFrom))
                    {
                        cnFrom.Open();
                        // SMO shares the already-open source connection; the same connection later
                        // feeds the row reader for the bulk copy.
                        Server s = new(new ServerConnection(cnFrom));
                        Database d = s.Databases[itm.FromDatabase.ToString()];

                        foreach (DataRow dr in dtResults.Rows)
                        {
                            Table tbl = d.Tables[dr["TableName"].ToString(), dr["SchemaName"].ToString()];
                            StringBuilder sb = new();

                            //drop, create, keys and indexes, permissions
                            foreach (KeyValuePair<byte, ScriptingOptions> ScriptingObject in scriptingOptionObjects)
                            {
                                // Each option set yields a batch of statements, joined by newlines
                                // and ended with GO; the GO line is what lets the destination run
                                // the parts as separate batches.
                                sb.Append(string.Join("\n", tbl.Script(ScriptingObject.Value).Cast<string>().ToArray()));
                                sb.AppendLine("\nGO\n");
                            }
                            // The full script is kept in the result row even when the later
                            // recreate or copy fails.
                            dr["Sql"] = sb.ToString();

                            string sCnDest = $"Server={itm.ToServer.ToString()};Database={itm.ToDatabase.ToString()};Integrated Security=SSPI;TrustServerCertificate=True;";
                            using (SqlConnection cnDest = new(sCnDest))
                            {
                                string tblDef = string.Empty;
                                try
                                {
                                    cnDest.Open();
                                    Server sDest = new(new ServerConnection(cnDest));
                                    Database dDest = sDest.Databases[itm.ToDatabase.ToString()];
                                    // Permissions are scripted from the destination only when the
                                    // table already exists there, before it is dropped.
                                    if (dDest.Tables.Contains(dr["TableName"].ToString(), dr["SchemaName"].ToString()))
                                    {
                                        Table tblDest = dDest.Tables[dr["TableName"].ToString(), dr["SchemaName"].ToString()];
                                        tblDef = string.Join("\n", tblDest.Script(scriptingOptionObjects[(byte)DBScriptEnums.Permissions]).Cast<string>().ToArray());
                                    }

                                    // With GO set as the batch separator, ExecuteNonQuery splits
                                    // the combined script into batches and runs each one within
                                    // the single transaction.
                                    sDest.ConnectionContext.BatchSeparator = "GO";
                                    sDest.ConnectionContext.BeginTransaction();
                                    sDest.ConnectionContext.ExecuteNonQuery(sb.ToString());
                                    sDest.ConnectionContext.CommitTransaction();
                                }
                                catch (Exception ex)
                                {
                                    // Line breaks in the logged script become <br /> so the report
                                    // keeps the script's line structure.
                                    ClsErrorReporting.ErrorEncountered(ex, string.Format("Inside901 - {0}.{1}.{2}.{3}\n\n{4}", itm.ToServer.ToString(), itm.ToDatabase.ToString(), dr["SchemaName"].ToString(), dr["TableName"].ToString(), Regex.Replace(sb.ToString(), "(\r\n|\n\r|\r|\n)", "<br />")));
                                    tblDef = string.Empty;
                                    // A failed recreate is rolled back and its table gets no copy;
                                    // its result row keeps empty RowsCopied, Replicated and
                                    // Elapsed values, and the next table goes on.
                                    if (cnDest.State == ConnectionState.Open)
                                        new SqlCommand("If @@TranCount > 0 Rollback Transaction", cnDest).ExecuteNonQuery();
                                    continue;
                                }

                                // The recreate has already been committed, so if the copy below
                                // rolls back, the destination keeps the rebuilt table without the
                                // rows.
                                using (SqlTransaction st = cnDest.BeginTransaction())
                                {
                                    // KeepIdentity inserts the source identity values as they are
                                    // instead of letting the destination generate new ones.
                                    using (SqlBulkCopy sbc = new SqlBulkCopy(cnDest, SqlBulkCopyOptions.KeepIdentity, st))
                                    {
                                        sbc.ColumnMappings.Clear();
                                        foreach (Column c in tbl.Columns)
                                        {
                                            // Computed columns cannot be inserted into, so only
                                            // stored columns are mapped, each by name to the same
                                            // name.
                                            if (!c.Computed)
                                                sbc.ColumnMappings.Add(c.Name, c.Name);
                                        }

                                        // A table with no mappable columns skips the copy, and its
                                        // result row keeps empty RowsCopied, Replicated and
                                        // Elapsed values.
                                        if (sbc.ColumnMappings.Count > 0)
                                        {
                                            // A CommandTimeout of 0 removes the time limit for
                                            // both the destination count and the full source read.
                                            using (SqlCommand cmd = new(string.Format("Select Count(*) Cnt From [{0}].[{1}]", EscapeIdentifier(dr["SchemaName"].ToString()), EscapeIdentifier(dr["TableName"].ToString())), cnDest) { CommandTimeout = 0 })
                                            using (SqlCommand cmdDirect = new(string.Format("Select * From [{0}].[{1}]", EscapeIdentifier(dr["SchemaName"].ToString()), EscapeIdentifier(dr["TableName"].ToString())), cnFrom) { CommandTimeout = 0 })
                                            using (SqlDataReader rdr = cmdDirect.ExecuteReader())
                                            {
                                                sbc.DestinationTableName = string.Format("[{0}].[{1}]", EscapeIdentifier(dr["SchemaName"].ToString()), EscapeIdentifier(dr["TableName"].ToString()));
                                                // 21600 seconds gives the bulk copy up to six hours.
                                                sbc.BulkCopyTimeout = 21600;

                                                try
                                                {
                                                    // The stopwatch spans both the write and the commit,
                                                    // so Elapsed includes the commit time.
                                                    Stopwatch sw = Stopwatch.StartNew();
                                                    sbc.WriteToServer(rdr);
                                                    st.Commit();
                                                    sw.Stop();

                                                    dr["Replicated"] = DateTimeOffset.Now;
                                                    // The count is taken on the destination after
                                                    // commit; because the table was just rebuilt, it
                                                    // reflects the rows written here.
                                                    dr["RowsCopied"] = Convert.ToInt64(cmd.ExecuteScalar());
                                                    // For example, 83.5 seconds is stored as
                                                    // "0:01:23.500".
                                                    dr["Elapsed"] = string.Format("{0:h\\:mm\\:ss\\.fff}", sw.Elapsed);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A failed copy is rolled back, and only the Sql
                                                    // column of that table's result row is filled.
                                                    ClsErrorReporting.ErrorEncountered(ex, "Inside905");
                                                    st.Rollback();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Every matched table for the job gets a row here, including those whose
                        // recreate or copy failed, and all rows are written in one transaction.
                        using (SqlTransaction st = cn.BeginTransaction())
                        {
                            using (SqlBulkCopy sbc = new SqlBulkCopy(cn, SqlBulkCopyOptions.KeepIdentity, st))
                            {
                                sbc.ColumnMappings.Clear();
                                foreach (DataColumn dc in dtResults.Columns)
                                    sbc.ColumnMappings.Add(dc.ColumnName, dc.ColumnName);

                                sbc.DestinationTableName = "[dbo].[tbMain2]";
                                sbc.BulkCopyTimeout = 21600;
                                sbc.WriteToServer(dtResults);
                                st.Commit();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ClsErrorReporting.ErrorEncountered(ex, "Outside300");
                }
                // This runs after the inner catch, so a job's schedule advances even when its
                // scripting, copying or result insert failed.
                AdvanceToNextTime(itm);
            }
        }
        catch (Exception ex)
        {
            ClsErrorReporting.ErrorEncountered(ex);
        }
    }

    /// <summary>
    /// Reads the job's Frequency text as a unit word followed by a number, moves dtNextExecution
    /// forward in whole steps until it passes the current time, and writes the new value back.
    /// </summary>
    private void AdvanceToNextTime(dynamic itm)
    {
        try
        {
            string sEveryPattern = @"^(day|hour|minute|week|month)";
            string sEvery = string.Empty;
            // Picks the first run of digits and dots; for example, "hour 2" gives "2", and text
            // with no digits yields no capture, so the value stays 0.
            string sValuePattern = @"([0-9.]{1,})+";
            double dblValue = 0.0;

            // Only a leading unit word counts, in any case; "days" matches through "day", so the
            // plural cases below are never reached from this pattern.
            if (Regex.IsMatch(itm.Frequency, sEveryPattern, RegexOptions.IgnoreCase))
                sEvery = Regex.Match(itm.Frequency, sEveryPattern, RegexOptions.IgnoreCase).Value.ToLower();

            foreach (var Capture in Regex.Match(itm.Frequency, sValuePattern).Groups[1].Captures)
            {
                // If TryParse fails, as with "1.2.3", it sets dblValue to 0, which later skips the
                // update.
                if (double.TryParse(Capture.Value, out dblValue))
                {
                    break;
                }
            }

            // Without both a unit and a positive value, the job row is left unchanged.
            if (!(string.IsNullOrWhiteSpace(sEvery)) && dblValue > 0)
            {
                // Stepping from the stored time keeps the original phase: a next run of 08:00 with
                // "hour 1" at 10:30 becomes 09:00, then 10:00, then 11:00. A time already in the
                // future stays the same.
                DateTimeOffset dtNextExecution = itm.dtNextExecution;

                //Advance to next time...
                while (dtNextExecution < DateTimeOffset.Now)
                {
                    switch (sEvery)
                    {
                        case "day":
                        case "days":
                            dtNextExecution = dtNextExecution.AddDays(dblValue);
                            break;
                        case "hour":
                        case "hours":
                            dtNextExecution = dtNextExecution.AddHours(dblValue);
                            break;
                        case "minute":
                        case "minutes":
                            dtNextExecution = dtNextExecution.AddMinutes(dblValue);
                            break;
                        case "week":
                        case "weeks":
                            dtNextExecution = dtNextExecution.AddDays(dblValue * 7.0);
                            break;
                        case "month":
                        case "months":
                            // Months are whole numbers only: "month 1.5" adds one month, and a
                            // value under 1 adds one month too, so the loop always ends.
                            dtNextExecution = dtNextExecution.AddMonths(Math.Max(1, Convert.ToInt32(Math.Truncate(dblValue))));
                            break;
                        default:
                            dtNextExecution = DateTimeOffset.Now.AddMinutes(30.0);
                            break;
                    }
                }

                using SqlConnection cn = new("Server=replication-sql.example;Database=sysReplication;Integrated Security=SSPI; MultipleActiveResultSets=True;TrustServerCertificate=True;");
                // dtLastExecution takes the database server's clock, while dtNextExecution comes
                // from the value computed here.
                cn.Execute("Update [dbo].[tbMain1] Set [dtNextExecution]=@dtNextExecution, [dtLastExecution]=SysDateTimeOffset() Where [repMasterID]=@repMasterID", new { repMasterID = Convert.ToInt64(itm.repMasterID), dtNextExecution });
            }
        }
        catch (Exception ex)
        {
            ClsErrorReporting.ErrorEncountered(ex);
        }
    }

    /// <summary>
    /// Escapes a name for use inside square brackets.
    /// </summary>
    private static string EscapeIdentifier(string name)
    {
        // Doubling each closing bracket lets the name sit inside square brackets; "a]b" becomes
        // [a]]b], and null becomes an empty name.
        return (name ?? string.Empty).Replace("]", "]]");
    }

    /// <summary>
    /// Method to initialize worktable.
    /// </summary>
    /// <returns>A DataTable.</returns>
    private DataTable InitWorkTable()
    {
        // RowsCopied, Replicated and Elapsed are filled only after a successful copy, so they stay
        // empty for tables that failed.
        DataTable r = new();
        r.Columns.Add("repMasterID", typeof(long));
        r.Columns.Add("ServerName", typeof(string));
        r.Columns.Add("DatabaseName", typeof(string));
        r.Columns.Add("SchemaName", typeof(string));
        r.Columns.Add("TableName", typeof(string));
        r.Columns.Add("RowsCopied", typeof(long));
        r.Columns.Add("Sql", typeof(string));
        r.Columns.Add("Replicated", typeof(DateTimeOffset));
        r.Columns.Add("Elapsed", typeof(string));
        return r;
    }
}
