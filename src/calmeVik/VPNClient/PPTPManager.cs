/*
 * Sets up the shared RAS dialing flow for a PPTP-only connection entry and requires encryption on
 * every entry it creates.
 */
using DotRas;

namespace calmeVik.VPNClient
{
    internal class PPTPManager : RasManager
    {
        internal PPTPManager(System.Windows.Forms.Form parent)
            : base(parent, "norlanorPPTP", "PPTP", "(PPTP)", RasVpnStrategy.PptpOnly)
        {
        }

        protected override void ConfigRasEntry(RasEntry entry)
        {
            entry.EncryptionType = RasEncryptionType.Require;
        }
    }
}
