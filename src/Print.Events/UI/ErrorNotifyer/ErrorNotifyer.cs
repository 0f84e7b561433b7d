using Print.Events.Helper;
using Print.Events.Helper.IssueReporting;
using Sentry;
using Serilog.Events;

namespace Print.Events.UI.ErrorNotifyer;

/// <summary>
/// One issue of the current print request, as the print route returns it to the iOS app.
/// </summary>
public record PrintIssue(string Message, int StatusCode, string ReasonPhrase, string? Source, string? ExceptionMessage);

/// <summary>
/// Writes messages to the log at their level, reports them to Sentry on request, and keeps the
/// print issues of the current print request.
/// </summary>
public static class ErrorNotifyer
{
    private static readonly List<PrintIssue> s_printIssues = new();

    public static IReadOnlyList<PrintIssue> PrintIssues
    {
        get { lock (s_printIssues) return s_printIssues.ToList(); }
    }

    public static void Log(string message, string title = "", LogIssueLevelType level = LogIssueLevelType.Error,
        Exception? exception = null, bool sendToSentry = false)
    {
        var text = string.IsNullOrEmpty(title) ? message : title + ": " + message;
        var (logLevel, sentryLevel) = level switch
        {
            LogIssueLevelType.Informational => (LogEventLevel.Information, SentryLevel.Info),
            LogIssueLevelType.Warning => (LogEventLevel.Warning, SentryLevel.Warning),
            _ => (LogEventLevel.Error, SentryLevel.Error)
        };
        Serilog.Log.Logger.Write(logLevel, exception, "{Text}", text);

        if (!sendToSentry) return;
        try
        {
            LogHelper.SendErrorToSentry(exception, text, sentryLevel);
        }
        catch (Exception ex)
        {
            Serilog.Log.Logger.Warning(ex, "Failed to send the error to Sentry");
        }
    }

    public static void FillInPrintIssues(string message, Exception? exception = null, int statusCode = 417,
        string reasonPhrase = "Print Failed", string? source = null)
    {
        lock (s_printIssues)
            s_printIssues.Add(new PrintIssue(message, statusCode, reasonPhrase, source, exception?.Message));
    }

    public static void ResetPrintIssues()
    {
        lock (s_printIssues) s_printIssues.Clear();
    }
}
