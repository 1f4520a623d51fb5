using System;
using System.DirectoryServices;

namespace AdsLib
{
    /// <summary>
    /// Reads account details of single Active Directory entries.
    /// </summary>
    public class ADSLibLite
    {
        private const int ACCOUNTDISABLE = 2;

        /// <summary>
        /// Reads userAccountControl of the entry at adsPath; the account is enabled unless the
        /// ACCOUNTDISABLE bit is set.
        /// </summary>
        public void GetAccountStatus(string adsPath, ref bool enabled)
        {
            using (DirectoryEntry entry = new DirectoryEntry(adsPath))
            {
                int userAccountControl = Convert.ToInt32(entry.Properties["userAccountControl"].Value);
                enabled = (userAccountControl & ACCOUNTDISABLE) == 0;
            }
        }
    }
}
