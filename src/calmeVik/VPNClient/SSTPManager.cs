/*
 * Sets up the shared RAS dialing flow for an SSTP-only connection entry and requires encryption on
 * every entry it creates.
 */
using DotRas;

namespace calmeVik.VPNClient
{
    internal class SSTPManager : RasManager
    {
        internal SSTPManager(System.Windows.Forms.Form parent)
            : base(parent, "norlanorSSTP", "SSTP", "(SSTP)", RasVpnStrategy.SstpOnly)
        {

        }

        protected override void ConfigRasEntry(RasEntry entry)
        {
            entry.EncryptionType = RasEncryptionType.Require;

        }
    }
}
