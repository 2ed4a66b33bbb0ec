namespace SolnoRo.Core.Platform;

/// Windows device identification: the same HWID/headers scheme as the panel uses for mobile,
/// plus the User-Agent built from the app version.
public sealed record DeviceIdentity(string Hwid, string OsVersion, string Model)
{
    /// Set once at startup from the app version; the default is for tests and tools.
    public static string AppVersion { get; set; } = "1.0.0";
    public static string AppBuild { get; set; } = "1";
    public const string Os = "Windows";

    public string UserAgent => $"SolnoRo/{AppVersion} ({AppBuild}) {Os} {Model}";
    public string SubscriptionUserAgent => UserAgent;
}
