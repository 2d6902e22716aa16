using System.Diagnostics;
using System.Text;
using Xunit;

namespace kmSqlReplicate.Tests;

public class ServiceTests
{
    [Fact]
    public void ServiceReportsTheFailedPassAndStopsOnCtrlC()
    {
        // The program as the README starts it: hosted, with log4net.config beside it; there is
        // no SQL Server here, so the first pass, 45 seconds after start, fails and is reported.
        ProcessStartInfo start = new("dotnet", Path.Combine(AppContext.BaseDirectory, "kmSqlReplicate.dll"))
        {
            RedirectStandardOutput = true
        };
        using Process program = Process.Start(start);
        StringBuilder output = new();
        using ManualResetEventSlim reported = new();
        program.OutputDataReceived += (sender, e) =>
        {
            lock (output)
                output.AppendLine(e.Data);
            if (e.Data != null && e.Data.Contains("ERROR kmCommonLibsCore.ClsErrorReporting"))
                reported.Set();
        };
        program.BeginOutputReadLine();

        try
        {
            bool wasReported = reported.Wait(TimeSpan.FromSeconds(90));
            // The handler may still be appending on another thread, so read under its lock.
            lock (output)
                Assert.True(wasReported, output.ToString());
            Assert.False(program.HasExited);
        }
        finally
        {
            Process.Start("kill", $"-INT {program.Id}").WaitForExit();
        }

        Assert.True(program.WaitForExit(TimeSpan.FromSeconds(30)));
        // Waiting without a limit also waits for the redirected output to be read to its end.
        program.WaitForExit();
        Assert.Equal(0, program.ExitCode);
        string text = output.ToString();
        Assert.Contains("[kmSqlReplicate] INFO  Topshelf - Starting kmSqlReplicate: Will handle replicating of tables in SQL between two servers.", text);
        Assert.Contains("Microsoft.Data.SqlClient.SqlException", text);
        Assert.Contains("I've Successfully Killed All Tasks!", text);
    }
}
