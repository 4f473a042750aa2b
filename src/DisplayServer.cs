namespace Avalonia.Telemetry;

internal enum DisplayServer
{
    None,
    Other,
    Wayland,
    X11
}
