using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

// The tests share one log4net repository.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace kmSqlReplicate.Tests;

/// <summary>
/// Collects what the program logs through log4net during a test.
/// </summary>
internal static class LogCapture
{
    private static readonly MemoryAppender appender = Configure();

    private static MemoryAppender Configure()
    {
        MemoryAppender memory = new();
        BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetExecutingAssembly()), memory);
        return memory;
    }

    /// <summary>
    /// Returns the events logged since the last call, and forgets them.
    /// </summary>
    internal static LoggingEvent[] Take()
    {
        return appender.PopAllEvents();
    }
}
