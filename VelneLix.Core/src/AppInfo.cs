using System.Reflection;

namespace VelneLix.Core;

/// <summary>Product identity and the server endpoints, in one place.</summary>
public static class AppInfo
{
    public const string Name = "VelneLix";

    private const string DefaultApi = "https://service.example";
    private const string DefaultSite = "https://shop.example";

    /// <summary>The API base URL.</summary>
    public static string ApiBase => DefaultApi;

    public static string SiteUrl => DefaultSite;

    public static string BuyUrl => SiteUrl + "/#buy";

    public static string SupportUrl => SiteUrl + "/#support";

    /// <summary>
    /// Falls back to 1.0.0 when the assembly carries no version, so Version is never null.
    /// </summary>
    public static Version Version { get; } =
        typeof(AppInfo).Assembly.GetName().Version ?? new Version(1, 0, 0);

    public static string VersionString => $"{Version.Major}.{Version.Minor}.{Version.Build}";

    /// <summary>The assembly's informational version, or <see cref="VersionString"/> when it has none.</summary>
    public static string InformationalVersion =>
        typeof(AppInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? VersionString;
}
