using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using AdsLib;

namespace RenroVia
{
    /// <summary>
    /// The service's preferences, kept as prefs.xml in the program's folder.
    /// </summary>
    public class Prefs : IPreferences
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(Prefs));

        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        public string Domain { get; set; } = "";
        public string ExchangeServer { get; set; } = "";
        public bool Secure { get; set; }
        public int AdsPollTime { get; set; } = 5;                       //minutes
        public int MAXCheckUMUsers4VMThreads { get; set; } = 20;        //20 = one thread per UM user
        public bool ShowDebugErrors { get; set; }
        public bool TurnLampOffOnShutdown { get; set; }
        public bool RoundRobinSIPSvrs { get; set; }
        public bool CheckSipServerBeforeSending { get; set; }
        public SipServers sipServers { get; set; } = new SipServers();
        public SpecifiedPBXs specifiedPBXs { get; set; } = new SpecifiedPBXs();
        public List<ObjectInfo> excludedUsers { get; set; } = new List<ObjectInfo>();

        private static string PrefsFile
        {
            get { return Path.Combine(Application.StartupPath, "prefs.xml"); }
        }

        /// <summary>
        /// Reads prefs.xml
        /// </summary>
        /// <param name="p">Out: the preferences read, null if they could not be read</param>
        /// <returns>TRUE if prefs.xml was read</returns>
        public static bool LoadPrefs(out Prefs p)
        {
            try
            {
                using (FileStream fs = File.OpenRead(PrefsFile))
                {
                    p = (Prefs)serializer.Deserialize(fs);
                    return true;
                }
            }
            catch (Exception)
            {
                p = null;
                return false;
            }
        }

        /// <summary>
        /// Writes these preferences to prefs.xml
        /// </summary>
        /// <returns>TRUE if prefs.xml was written</returns>
        public bool SavePrefs()
        {
            try
            {
                using (FileStream fs = File.Create(PrefsFile))
                {
                    serializer.Serialize(fs, this);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A deep copy, handed to the plugins
        /// </summary>
        public Prefs ClonePreferences()
        {
            StringWriter sw = new StringWriter();
            serializer.Serialize(sw, this);
            return (Prefs)serializer.Deserialize(new StringReader(sw.ToString()));
        }
    }
}
