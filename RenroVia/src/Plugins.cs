using System.Collections.Generic;

namespace RenroVia
{
    /// <summary>
    /// A plugin: a class in a DLL in the service's plugins folder that implements this interface
    /// </summary>
    public interface IExchangeMwiPlugin
    {
        void Starting(string[] args, string pluginFolder);
        void NewUMUserFound(IUMUser user);
        void UMUserUpdate(IUMUser user);
        void PreferencesChanged(IPreferences prefs);
        void Stopping();
    }

    /// <summary>
    /// What a plugin sees of a UM user
    /// </summary>
    public interface IUMUser
    {
        string AdsPath { get; }
        string Name { get; }
        string EMail { get; }
        DirectoryNumbers Numbers { get; }
        string UnreadVM { get; }
        bool LampOn { get; }
        bool IsUserEnabled { get; }
        List<string[]> VoiceMessageIDs { get; }
    }

    /// <summary>
    /// What a plugin sees of the preferences
    /// </summary>
    public interface IPreferences
    {
        string User { get; }
        string Password { get; }
        string Domain { get; }
        string ExchangeServer { get; }
        bool Secure { get; }
        int AdsPollTime { get; }
        int MAXCheckUMUsers4VMThreads { get; }
        bool ShowDebugErrors { get; }
        bool TurnLampOffOnShutdown { get; }
        bool RoundRobinSIPSvrs { get; }
        bool CheckSipServerBeforeSending { get; }
        SipServers sipServers { get; }
        SpecifiedPBXs specifiedPBXs { get; }
        List<AdsLib.ObjectInfo> excludedUsers { get; }
    }

    public class PluginsArrayList : List<IExchangeMwiPlugin>
    {
    }
}
