/*
 * Checks that ClsErrorReporting logs at Error level with the given message and the very exception
 * passed.
 */
using kmCommonLibsCore;
using log4net.Core;
using Xunit;

namespace kmSqlReplicate.Tests;

public class ClsErrorReportingTests
{
    [Fact]
    public void ErrorReachesTheLogWithItsMessageAndException()
    {
        // Clears earlier events so Single sees only this one.
        LogCapture.Take();
        InvalidOperationException ex = new("no connection");

        ClsErrorReporting.ErrorEncountered(ex, "Inside905");

        LoggingEvent logged = Assert.Single(LogCapture.Take());
        Assert.Equal(Level.Error, logged.Level);
        Assert.Equal("Inside905", logged.RenderedMessage);
        Assert.Same(ex, logged.ExceptionObject);
    }
}
