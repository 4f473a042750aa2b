// Stand-in for the maker's licensing SDK, which is not served here: only the members LicenseHelper
// calls. No licence server exists here to issue or verify anything, so Load refuses every key and
// the ticket store holds no tickets. Nothing makes a key pass.
using System;
using System.Collections.Generic;

namespace AvaloniaUI.Licensing
{
    internal sealed class AvaloniaLicenseInformation
    {
        private AvaloniaLicenseInformation()
        {
        }

        public DateTimeOffset? ExpiresAt { get; }

        public IReadOnlyList<LicenseProduct> Products { get; } = Array.Empty<LicenseProduct>();

        public static AvaloniaLicenseInformation Load(string key) =>
            throw new InvalidOperationException("The licence key cannot be verified.");
    }

    internal sealed class LicenseProduct
    {
        public string? Name { get; }
    }
}

namespace AvaloniaUI.Licensing.Ticket
{
    internal sealed class GenericTicketStore
    {
        public GenericTicketStore(string? folderPath = null)
        {
        }

        public AppTicket[] LoadAllAppTickets() => Array.Empty<AppTicket>();

        public LibraryTicket[] LoadAllLibraryTickets() => Array.Empty<LibraryTicket>();

        public LibraryTicket? TryLoadLibraryTicket(string key) => null;
    }

    internal sealed class AppTicket
    {
        public string? LicenseKey { get; }
    }

    internal sealed class LibraryTicket
    {
        public string? RuntimeKey { get; }

        public string? SdkKey { get; }
    }
}
