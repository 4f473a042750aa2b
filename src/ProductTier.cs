namespace Avalonia.Telemetry;

/// <summary>
/// Member names match the licence ticket names, which LicenseHelper parses case-insensitively.
/// </summary>
internal enum ProductTier
{
    None,
    Community,
    Trial,
    Indie,
    Business,
    Enterprise
}
