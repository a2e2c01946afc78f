using System.Reflection;

namespace Cylanex.App;

/// <summary>
/// Product facts and addresses. The addresses sit under the placeholder domain cylanex.example;
/// CYLANEX_LICENSE_API and CYLANEX_UPDATE_URL point the licence API and the update feed elsewhere.
/// </summary>
public static class AppInfo
{
    private const string SiteBase = "https://cylanex.example/";
    public const string StoreProductId = "9NCYLANEX000";
    public const string StoreLabel = "Microsoft Store";
    public const string StoreBaseUrl = "https://apps.microsoft.com/detail/" + StoreProductId;

    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "";

    public static string Copyright { get; } =
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    public static string LicenseApiBase =>
        Environment.GetEnvironmentVariable("CYLANEX_LICENSE_API") ?? SiteBase + "api/";

    public static string UpdateUrl =>
        Environment.GetEnvironmentVariable("CYLANEX_UPDATE_URL") ?? SiteBase + "releases/";

    /// <summary>Marks a link as opened from this version of the app.</summary>
    public static string Tagged(string url) =>
        url + (url.Contains('?') ? "&" : "?") + "utm_source=app&utm_content=" + Uri.EscapeDataString(Version);

    public static string SiteUrl(string page) => Tagged(SiteBase + page);
}
