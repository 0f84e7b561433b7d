using System.Reflection;

namespace Print.Events;

/// <summary>
/// The application's settings. The defaults are here; the start fills them from appsettings.json
/// beside the exe.
/// </summary>
public static class StartAppSettings
{
    public static string CurrentAppVersion { get; set; } =
        typeof(StartAppSettings).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? string.Empty;

    public static string SentryDsn { get; set; } = string.Empty;

    public static string SentryEnvironment { get; set; } = "production";

    /// <summary>The address NetworkHelper.IsSentryReachableAsync asks.</summary>
    public static string SentryReachabilityUrl { get; set; } = "https://SENTRY_ORG_ID.ingest.de.sentry.io/api/0/";

    /// <summary>The address NetworkHelper.IsNetworkAvailableAsync asks.</summary>
    public static string NetworkCheckUrl { get; set; } = "http://www.google.com";

    /// <summary>The host and port LogHelper.QuickConnectivityCheck connects to.</summary>
    public static string ConnectivityCheckHost { get; set; } = "8.8.8.8";

    public static int ConnectivityCheckPort { get; set; } = 53;

    /// <summary>Milliseconds between UI status updates.</summary>
    public static int UiUpdateRate { get; set; } = 5000;

    public static bool IsPrintingEnabled { get; set; } = true;

    public static bool IsPreviewEnabled { get; set; }

    public static bool IsShowNonPhotoPrinters { get; set; }

    public static bool HideVirtualPrinters { get; set; }

    public static bool ShowNetworkPrinters { get; set; } = true;

    public static bool Is2inchCutEnabled { get; set; }

    public static List<string> Printers { get; set; } = new();
}
