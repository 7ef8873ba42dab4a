using Velopack;
using Velopack.Locators;

namespace ZalreMex.Launcher;

public sealed partial class TrustedUpdateManager
{
    /// <summary>
    /// Without a locator Velopack finds the installation itself; updates come from the channel of
    /// the launcher config.
    /// </summary>
    public TrustedUpdateManager(SignedUpdateSource source, IVelopackLocator? locator = null)
        : base(source, new UpdateOptions { ExplicitChannel = source.Channel }, locator)
    {
        this.source = source;
    }
}
