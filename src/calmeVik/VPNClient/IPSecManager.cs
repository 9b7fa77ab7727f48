/*
 * Passes a fixed entry name, two labels and the IKEv2-only strategy to the RasManager base. Its
 * ConfigRasEntry override sets the entry to require encryption.
 */
using DotRas;

namespace calmeVik.VPNClient
{
    internal class IPSecManager : RasManager
    {
        internal IPSecManager(System.Windows.Forms.Form parent)
            : base(parent, "norlanorIPSec", "IPSec", "(IKEv2)", RasVpnStrategy.IkeV2Only)
        {
        }

        protected override void ConfigRasEntry(RasEntry entry)
        {
            entry.EncryptionType = RasEncryptionType.Require;
        }
    }
}
