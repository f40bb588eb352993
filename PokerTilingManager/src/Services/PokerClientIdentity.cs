using PokerTilingManager.Models;

namespace PokerTilingManager.Services
{
    /// <summary>
    /// Describes one detected poker client: its site, brand, optional region, the detection method,
    /// and whether a structural window signature is required.
    /// </summary>
    public sealed record PokerClientIdentity(
        PokerSite Site,
        string Brand,
        string Region,
        string Method,
        bool RequiresStructuralSignature)
    {
        /// <summary>
        /// A null or empty Region gives the bare Brand; otherwise Brand "X" with Region "EU" reads
        /// "X (EU)".
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Region) ? Brand : $"{Brand} ({Region})";
    }
}
