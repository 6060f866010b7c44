/// <summary>
/// Holds fixed brand strings: a short name, a display title, a site domain, a mutex prefix and a
/// relative data folder.
/// </summary>
internal static class BrandInfo {
    public const string Name = "Valhalla";

    public const string DisplayName = "Valhalla 8.6";

    public const string SiteDomain = "game-server.example";

    public const string MutexPrefix = "Valhalla";

    public const string DataFolder = @"Valhalla OT\Classico860";
}
