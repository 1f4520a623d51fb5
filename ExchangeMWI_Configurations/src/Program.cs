using System;
using System.Windows.Forms;
using AdsLib;

namespace ExchangeMWI_Configurations
{
    static class Program
    {
        /// <summary>
        /// Shows the excluded users of prefs.xml in the Add Excluded Users dialog and, when it is
        /// closed with Close, saves the list it then holds.
        /// </summary>
        [STAThread]
        static void Main()
        {
            RenroVia.Prefs prefs;
            if (!RenroVia.Prefs.LoadPrefs(out prefs))
            {
                prefs = new RenroVia.Prefs();
            }

            Application.EnableVisualStyles();
            frmAddExcludedUser frm = new frmAddExcludedUser(ref prefs);
            foreach (ObjectInfo user in prefs.excludedUsers)
            {
                frm.tvExcludeUsers.Nodes.Add(user.Name).Tag = user.AdsPath;
            }

            Application.Run(frm);

            if (frm.Saved)
            {
                prefs.excludedUsers.Clear();
                foreach (TreeNode node in frm.tvExcludeUsers.Nodes)
                {
                    prefs.excludedUsers.Add(new ObjectInfo { Name = node.Text, AdsPath = (string)node.Tag });
                }
                prefs.SavePrefs();
            }
        }
    }
}
