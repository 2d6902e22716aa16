/*
 * Tests non-public ClsReplicateBase methods through reflection: which job frequencies
 * AdvanceToNextTime acts on, the script key order, and whether InitWorkTable's columns match
 * tbMain2 in sysReplication.sql. LogCapture shows whether a call reached the database.
 */
using System.Data;
using System.Dynamic;
using System.Reflection;
using System.Text.RegularExpressions;
using kmSqlReplicate.ClassObj;
using kmSqlReplicate.DataObjClasses;
using Xunit;

namespace kmSqlReplicate.Tests;

public class ClsReplicateBaseTests
{
    /// <summary>
    /// Each call gets a fresh ClsReplicateBase, so no state carries between calls.
    /// </summary>
    private static object Call(string method, params object[] args)
    {
        return typeof(ClsReplicateBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new ClsReplicateBase(), args);
    }

    private static dynamic Job(string frequency)
    {
        dynamic job = new ExpandoObject();
        job.repMasterID = 7L;
        job.Frequency = frequency;
        job.dtNextExecution = DateTimeOffset.Now.AddHours(-3);
        return job;
    }

    [Fact]
    public void AdvanceUpdatesTheJobOnlyForAUnitAndAPositiveNumber()
    {
        // Clears events from earlier tests so only these two calls are checked.
        LogCapture.Take();
        Call("AdvanceToNextTime", Job("fortnight 2"));
        Call("AdvanceToNextTime", Job("hour 0"));
        Assert.Empty(LogCapture.Take());

        // A valid frequency reaches the update of tbMain1, which fails here for want of a server
        // and is reported; a unit in capitals is valid too, and a month under one must not loop
        // for ever.
        foreach (string frequency in new[] { "hour 2", "Hour 2", "month 0.5" })
        {
            // Run on a task with a 60-second limit so a looping advance fails the test instead of
            // hanging it.
            Assert.True(Task.Run(() => Call("AdvanceToNextTime", Job(frequency))).Wait(TimeSpan.FromSeconds(60)), frequency);
            Assert.Contains("Microsoft.Data.SqlClient", Assert.Single(LogCapture.Take()).ExceptionObject.GetType().FullName);
        }
    }

    [Fact]
    public void ScriptsAreOrderedDropCreateIndexPermissions()
    {
        Assert.Equal(new byte[] { 0, 1, 2, 3 }, new[] { (byte)DBScriptEnums.DropObj, (byte)DBScriptEnums.Create, (byte)DBScriptEnums.Index, (byte)DBScriptEnums.Permissions });
    }

    [Fact]
    public void ResultsTableHoldsEveryWorkTableColumn()
    {
        string sql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sysReplication.sql"));
        // The lazy match stops at the first ");" and captures the column list of tbMain2.
        string tbMain2 = Regex.Match(sql, @"CREATE TABLE \[dbo\]\.\[tbMain2\] \((.*?)\);", RegexOptions.Singleline).Groups[1].Value;
        DataTable work = (DataTable)Call("InitWorkTable");

        // Compares both names and order: each line starting with a bracketed name counts as a
        // column.
        Assert.Equal(work.Columns.Cast<DataColumn>().Select(c => c.ColumnName), Regex.Matches(tbMain2, @"^\s*\[(\w+)\]", RegexOptions.Multiline).Select(m => m.Groups[1].Value));
    }
}
