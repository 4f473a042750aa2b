namespace Avalonia.Telemetry;

/// <summary>
/// None means XDG_CURRENT_DESKTOP is empty; Other means it names no known desktop.
/// </summary>
internal enum LinuxDesktop
{
    None,
    Other,
    Gnome,
    Kde,
    Xfce,
    Cinnamon,
    Mate,
    Lxqt,
    Lxde,
    Budgie,
    Pantheon,
    Deepin,
    Cosmic,
    Unity,
    Ukui,
    Enlightenment,
    Hyprland,
    Sway,
    I3,
    Niri
}
