using log4net;

namespace kmCommonLibsCore;

/// <summary>
/// Reports errors through log4net, so a failure is logged and the caller goes on.
/// </summary>
public static class ClsErrorReporting
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ClsErrorReporting));

    /// <summary>
    /// Logs an error with its exception.
    /// </summary>
    public static void ErrorEncountered(Exception ex)
    {
        ErrorEncountered(ex, ex.Message);
    }

    /// <summary>
    /// Logs an error with a message that tells where it happened, and its exception.
    /// </summary>
    public static void ErrorEncountered(Exception ex, string message)
    {
        log.Error(message, ex);
    }
}
