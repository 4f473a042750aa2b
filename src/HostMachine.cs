namespace Avalonia.Telemetry;

/// <summary>
/// What HardwareHelper and LinuxHostHelper report of the build machine. Immutable once built.
/// </summary>
internal readonly struct HostMachine
{
    public HostMachine(int processorCount, int? memoryGb, LinuxDesktop? desktop, DisplayServer? displayServer, bool wsl)
    {
        ProcessorCount = processorCount;
        MemoryGb = memoryGb;
        Desktop = desktop;
        DisplayServer = displayServer;
        Wsl = wsl;
    }

    public int ProcessorCount { get; }
    public int? MemoryGb { get; }
    public LinuxDesktop? Desktop { get; }
    public DisplayServer? DisplayServer { get; }
    public bool Wsl { get; }
}
