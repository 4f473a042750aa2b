/*
 * Works out the product tier and whether telemetry must stay on. The public Resolve gathers
 * product lists from every readable licence key: app and library tickets in the ticket store, plus
 * the keys in the environment variables. Keys that fail to load or have expired are dropped. The
 * internal Resolve then folds those lists into the project's own tier and features, keeping the
 * highest-ranked tier and the strongest verdict, where MayOptOut outranks Required. Reads of the
 * default store are cached in an immutable snapshot, while a caller-supplied ticket path bypasses
 * the cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AvaloniaUI.Licensing;
using AvaloniaUI.Licensing.Ticket;

namespace Avalonia.Telemetry
{
    /// <summary>
    /// Reports the project's product tier and whether telemetry is required, from the
    /// project's settings, the licence keys in the environment and every licence ticket on
    /// the machine. The highest tier found wins.
    /// </summary>
    internal static class LicenseHelper
    {
        /// <summary>
        /// Read in this order; values are trimmed, blanks are dropped and exact duplicates are
        /// removed before they seed the scan and the cache key.
        /// </summary>
        internal static readonly string[] LicenseKeyVariables =
        {
            "AVALONIA_TOOLS_LICENSE_KEY",
            "ACCELERATE_LICENSE_KEY"
        };

        private const string OnlineKeyPrefix = "avln_on_key:v1:";
        private const string OfflineKeyPrefix = "avln_off_key:v1:";
        private const string ProductPrefix = "product:";
        private const string EditionPrefix = "xpf-";
        private const string FeaturePrefix = "feature:";
        private const string OptOutFeature = "feature:telemetry-optout";

        // Reading the machine's tickets is disk-bound, so the result is cached process-wide
        // for a short time.
        private static readonly long TicketCacheLifetime = Stopwatch.Frequency * 30;

        /// <summary>
        /// Holds one machine read. It is replaced as a whole through the volatile field, so a
        /// reader never pairs products from one read with keys or a timestamp from another.
        /// </summary>
        private sealed class MachineLicences
        {
            public MachineLicences(string[][] products, string[] environmentKeys)
            {
                Products = products;
                EnvironmentKeys = environmentKeys;
                ReadAt = Stopwatch.GetTimestamp();
            }

            public string[][] Products { get; }

            public string[] EnvironmentKeys { get; }

            public long ReadAt { get; }
        }

        private static volatile MachineLicences? _machineLicences;

        public static (ProductTier, bool) Resolve(string? projectTier, IEnumerable<string> projectFeatures,
            BuildEnvironment environment, string? ticketsPath = null)
        {
            return Resolve(projectTier, projectFeatures, MachineLicenceProducts(ticketsPath, EnvironmentKeys(environment)));
        }

        private static string[] EnvironmentKeys(BuildEnvironment environment)
        {
            return LicenseKeyVariables.Select(environment.Get).Where(key => !string.IsNullOrWhiteSpace(key))
                .Select(key => key!.Trim()).Distinct(StringComparer.Ordinal).ToArray();
        }

        // The process-wide read is reused until it expires or the environment keys change;
        // the keys are re-read each build and seed the scan.
        private static string[][] MachineLicenceProducts(string? ticketsPath, string[] environmentKeys)
        {
            if (ticketsPath is not null)
            {
                return LoadLicenceProducts(ticketsPath, environmentKeys).ToArray();
            }

            var cached = _machineLicences;
            // Rebuilt when empty, when older than 30 seconds, or when the keys differ in content
            // or order, since SequenceEqual compares position by position.
            if (cached is null || Stopwatch.GetTimestamp() - cached.ReadAt > TicketCacheLifetime ||
                !cached.EnvironmentKeys.SequenceEqual(environmentKeys, StringComparer.Ordinal))
            {
                // ToArray runs the lazy loader now, so the snapshot holds finished results rather
                // than a sequence that would re-read tickets each time it is enumerated.
                cached = new MachineLicences(LoadLicenceProducts(null, environmentKeys).ToArray(),
                    environmentKeys);
                _machineLicences = cached;
            }

            return cached.Products;
        }

        private static IEnumerable<string[]> LoadLicenceProducts(string? ticketsPath, string[] environmentKeys)
        {
            var now = DateTimeOffset.UtcNow;
            // Stored ticket keys come first, then the environment keys mapped by SdkKey; OfType
            // drops the null returned for keys that cannot be mapped.
            foreach (var key in LoadTicketKeys(ticketsPath).Concat(environmentKeys.Select(key => SdkKey(key, ticketsPath))
                         .OfType<string>()))
            {
                string[]? products = null;
                try
                {
                    var info = AvaloniaLicenseInformation.Load(key);
                    // A key with no expiry date is accepted, while one that has already expired
                    // contributes nothing.
                    if (info.ExpiresAt is not { } expiry || expiry > now)
                    {
                        products = info.Products.Select(p => p.Name).OfType<string>().ToArray();
                    }
                }
                catch
                {
                }

                // The yield sits outside the try because C# forbids yield return inside a try
                // block that has a catch clause; a failing key is simply skipped.
                if (products is not null)
                {
                    yield return products;
                }
            }
        }

        // Maps an environment licence key to the key the licensing SDK loads: an offline key
        // carries it inline, an online key through its library ticket.
        private static string? SdkKey(string key, string? ticketsPath)
        {
            try
            {
                if (key.StartsWith(OfflineKeyPrefix, StringComparison.Ordinal))
                {
                    // Exactly two colon-separated parts must follow the prefix, and the first is
                    // the SDK key: "A:B" gives "A", while "A" or "A:B:C" gives null.
                    var parts = key.Substring(OfflineKeyPrefix.Length).Split(':');

                    return parts.Length == 2 ? parts[0] : null;
                }

                if (key.StartsWith(OnlineKeyPrefix, StringComparison.Ordinal))
                {
                    return new GenericTicketStore(ticketsPath).TryLoadLibraryTicket(key)?.SdkKey;
                }
            }
            catch
            {
            }

            return null;
        }

        private static string[] LoadTicketKeys(string? ticketsPath)
        {
            try
            {
                var store = new GenericTicketStore(ticketsPath);

                // App tickets supply their LicenseKey and library tickets their RuntimeKey; any
                // failure of the store yields no keys rather than an exception.
                return store.LoadAllAppTickets().Select(t => t.LicenseKey)
                    .Concat(store.LoadAllLibraryTickets().Select(t => t.RuntimeKey)).OfType<string>()
                    .ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        internal static (ProductTier, bool) Resolve(string? projectTier, IEnumerable<string> projectFeatures,
            IEnumerable<string[]> tickets)
        {
            var tier = ParseTier(projectTier);
            var verdict = Judge(tier, projectFeatures);
            foreach (var ticket in tickets)
            {
                var ticketTier = ProductTier.None;
                foreach (var product in ticket)
                {
                    if (product.StartsWith(ProductPrefix, StringComparison.Ordinal))
                    {
                        var parsed = ParseTier(product.Substring(ProductPrefix.Length));
                        // Within one ticket the highest-ranked product entry wins: "product:trial"
                        // together with "product:xpf-business" gives Business, since rank 4 beats
                        // 2.
                        if (Rank(parsed) > Rank(ticketTier))
                        {
                            ticketTier = parsed;
                        }
                    }
                }

                // A ticket that names neither a tier nor a feature still keeps telemetry required.
                var ticketVerdict = Judge(ticketTier, ticket);
                if (ticketVerdict == Verdict.None)
                {
                    ticketVerdict = Verdict.Required;
                }

                // Uses the declared order of Verdict, so a ticket allowing opt-out overrides
                // Required. For example, project tier Community with no features judges Required;
                // a ticket listing only "product:xpf-business" judges MayOptOut, so the result is
                // (Business, false).
                if (ticketVerdict > verdict)
                {
                    verdict = ticketVerdict;
                }

                if (Rank(ticketTier) > Rank(tier))
                {
                    tier = ticketTier;
                }
            }

            // With no tier, no features and no tickets the verdict stays None, which returns
            // false.
            return (tier, verdict == Verdict.Required);
        }

        private static int Rank(ProductTier tier) => tier switch
        {
            ProductTier.Community => 1,
            ProductTier.Trial => 2,
            ProductTier.Indie => 3,
            ProductTier.Business => 4,
            ProductTier.Enterprise => 5,
            _ => 0
        };

        /// <summary>
        /// Compared with &gt;, so the declared order of the members is their precedence.
        /// </summary>
        private enum Verdict
        {
            None,
            Required, // Telemetry stays on; the opt-out is withdrawn.
            MayOptOut // The licence permits switching telemetry off.
        }

        private static Verdict Judge(ProductTier tier, IEnumerable<string> products)
        {
            // The opt-out entitlement wins; any other feature entitlement, or a Community or
            // Trial tier, keeps telemetry required.
            var gated = false;
            foreach (var product in products)
            {
                if (product == OptOutFeature)
                {
                    return Verdict.MayOptOut;
                }

                // Any other feature entry is remembered, but the scan continues, since the opt-out
                // entry may still appear later.
                gated |= product.StartsWith(FeaturePrefix, StringComparison.Ordinal);
            }

            // Without feature entries, any tier other than Community, Trial or None may opt out,
            // including tiers that Rank does not list.
            return gated ? Verdict.Required : tier switch
            {
                ProductTier.Community or ProductTier.Trial => Verdict.Required,
                ProductTier.None => Verdict.None,
                _ => Verdict.MayOptOut
            };
        }

        private static ProductTier ParseTier(string? name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return ProductTier.None;
            }

            // Licence products carry an "xpf-" prefix that is not part of the tier.
            if (name!.StartsWith(EditionPrefix, StringComparison.Ordinal))
            {
                name = name.Substring(EditionPrefix.Length);
            }

            // Enum.TryParse also accepts numeric strings such as "3", which the leading-digit
            // check turns away. Matching ignores case, so "xpf-Enterprise" loses its prefix and
            // parses as Enterprise, while unknown names give None.
            return name.Length > 0 && !char.IsDigit(name[0]) && Enum.TryParse<ProductTier>(name, true, out var tier)
                ? tier
                : ProductTier.None;
        }
    }
}
