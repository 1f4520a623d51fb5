using System.Collections.Generic;

namespace RenroVia
{
    /// <summary>
    /// A unified messaging user found in Active Directory
    /// </summary>
    public class UMUser : IUMUser
    {
        public string AdsPath { get; set; } = "";
        public string Name { get; set; } = "";
        public string EMail { get; set; } = "";
        public DirectoryNumbers Numbers { get; set; } = new DirectoryNumbers();  //first one is the default extension
        public string UnreadVM { get; set; } = "0";
        public bool LampOn { get; set; }
        public bool IsUserEnabled { get; set; } = true;
        public bool IsProcessingUser { get; set; }
        public List<string[]> VoiceMessageIDs { get; set; } = new List<string[]>();  //{ item id, voice message bytes }

        /// <summary>
        /// A copy, handed to the plugins
        /// </summary>
        public UMUser CloneUMUser()
        {
            // MemberwiseClone shares reference members; both lists are replaced so entries can be
            // added to or removed from the copy without touching the original, though the string[]
            // entries themselves stay shared.
            UMUser u = (UMUser)MemberwiseClone();
            u.Numbers = new DirectoryNumbers();
            u.Numbers.AddRange(Numbers);
            u.VoiceMessageIDs = new List<string[]>(VoiceMessageIDs);
            return u;
        }
    }

    public class UMUsers : List<UMUser>
    {
        public bool GetUMUser(string adsPath, out UMUser user)
        {
            // The first user with that AdsPath wins; on no match user is null and the result
            // false.
            user = Find(u => u.AdsPath == adsPath);
            return user != null;
        }

        public UMUser GetFirstEnabledUser()
        {
            // Null when no user is enabled.
            return Find(u => u.IsUserEnabled);
        }
    }

    /// <summary>
    /// SIP addresses of a user's extensions, "XYZ@mySipServer"
    /// </summary>
    public class DirectoryNumbers : List<string>
    {
    }
}
