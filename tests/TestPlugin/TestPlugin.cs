/*
 * Test plugin that appends one line per service callback to calls.log, recording their order.
 * Starting must run first because it sets the log path.
 */
using System.IO;
using RenroVia;

namespace TestPlugin
{
    /// <summary>
    /// Writes every call the service makes into calls.log in its plugins folder.
    /// </summary>
    public class RecordingPlugin : IExchangeMwiPlugin
    {
        private string log;

        public void Starting(string[] args, string pluginFolder)
        {
            // The folder is concatenated directly, so it must end with a separator.
            log = pluginFolder + "calls.log";
            Write("Starting");
        }

        public void NewUMUserFound(IUMUser user) { Write("NewUMUserFound " + user.Name + " " + user.Numbers[0]); }
        public void UMUserUpdate(IUMUser user) { Write("UMUserUpdate " + user.Name + " LampOn=" + user.LampOn); }
        public void PreferencesChanged(IPreferences prefs) { Write("PreferencesChanged AdsPollTime=" + prefs.AdsPollTime); }
        public void Stopping() { Write("Stopping"); }

        private void Write(string line)
        {
            // The lock on the instance keeps appends from concurrent callbacks from interleaving.
            lock (this) { File.AppendAllText(log, line + "\n"); }
        }
    }
}
