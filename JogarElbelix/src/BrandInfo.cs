/// <summary>
/// Names and paths shared by the launcher's dialogs and data-folder lookup.
/// </summary>
internal static class BrandInfo
{
    public const string Name = "Valhalla";
    public const string DisplayName = "Valhalla 8.6";
    public const string SiteDomain = "lanvaza.example";
    public const string MutexPrefix = Name;
    public const string DataFolder = "LanvaZa\\Classico860";
}
