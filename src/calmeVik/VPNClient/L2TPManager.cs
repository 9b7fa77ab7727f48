/*
 * Passes a fixed entry name, two labels and the L2TP-only strategy to the RasManager base. Its
 * ConfigRasEntry override sets the entry to require encryption.
 */
using DotRas;

namespace calmeVik.VPNClient
{
    internal class L2TPManager : RasManager
    {
        internal L2TPManager(System.Windows.Forms.Form parent)
            : base(parent, "norlanorL2TP", "L2TP", "(L2TP)", RasVpnStrategy.L2tpOnly)
        {
        }

        protected override void ConfigRasEntry(RasEntry entry)
        {
            entry.EncryptionType = RasEncryptionType.Require;
        }
    }
}
