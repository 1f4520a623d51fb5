using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using AdsLib;
using RenroVia;
using Xunit;
using static ExchangeMWI.Tests.AdsPaths;

namespace ExchangeMWI.Tests
{
    /// <summary>The service ExchangeMWI with the directory, Exchange and PBX stand-ins.</summary>
    public class ServiceTests
    {
        static Prefs StandInPrefs(int sipPort, int exchangePort)
        {
            Prefs prefs = new Prefs();
            prefs.Domain = Paths.Ldap;
            prefs.ExchangeServer = "127.0.0.1:" + exchangePort;
            // AdsPollTime is set to 1; ServiceCallsItsPlugins raises it to 2 to trigger
            // PreferencesChanged. ShowDebugErrors is also enabled.
            prefs.AdsPollTime = 1;
            prefs.ShowDebugErrors = true;
            // Out-calls go to extension 98 to switch a lamp on and to 99 to switch it off;
            // ServiceLightsTheLampsByOutCall checks both.
            prefs.sipServers.Add(new SipServer { HostName = "127.0.0.1", PortNumber = sipPort, MWIOutcallOn = "98", MWIOutcallOff = "99" });
            return prefs;
        }

        /// <summary>A mailbox file for the Exchange stand-in: Alice with one voice message, read or not.</summary>
        static void WriteMailboxes(string file, bool read)
        {
            // bool.ToString gives "True" or "False", which is lowercased for the read attribute.
            // Only Alice has a voice message. Erin has just an inbox, and Carol has no mailbox
            // here.
            File.WriteAllText(file, "<mailboxes>" +
                "<mailbox address='alice@example.local'><folder name='voicemail'>" +
                "<item id='AAMk1' class='IPM.Note.Microsoft.Voicemail.UM.CA' read='" + read.ToString().ToLower() + "'/>" +
                "</folder></mailbox>" +
                "<mailbox address='bob@example.local'><folder name='voicemail'/></mailbox>" +
                "<mailbox address='erin@example.local'><folder name='inbox'/></mailbox>" +
                "<mailbox address='frank@example.local'><folder name='voicemail'/></mailbox>" +
                "</mailboxes>");
        }

        /// <summary>A service run with PBX and Exchange stand-ins of its own; Alice's message is unread.</summary>
        class StandInRun : ServiceRun
        {
            public readonly Program Pbx, Exchange;
            public readonly Prefs Prefs;

            public StandInRun()
            {
                int sipPort = Paths.FreePort(), exchangePort = Paths.FreePort();
                SetVoiceMailRead(false);
                Pbx = Program.SipServer(sipPort);
                Exchange = Program.Exchange(exchangePort, Path.Combine(Folder, "mailboxes.xml"));
                Prefs = StandInPrefs(sipPort, exchangePort);
            }

            public void SetVoiceMailRead(bool read)
            {
                WriteMailboxes(Path.Combine(Folder, "mailboxes.xml"), read);
            }

            public override void Dispose()
            {
                Pbx.Dispose();
                Exchange.Dispose();
                base.Dispose();
            }
        }

        [Fact]
        public void FirstStartWithoutPrefsWritesThemAndStops()
        {
            using (ServiceRun run = new ServiceRun())
            {
                run.Start();
                // Event 101 mentioning "no setting" must be followed by the service exiting by
                // itself. By then it has written a default prefs.xml.
                run.WaitForEvent(101, "no setting");
                run.Service.WaitForExit(30);
                Prefs written;
                using (FileStream fs = File.OpenRead(Path.Combine(run.Folder, "prefs.xml")))
                    written = (Prefs)new XmlSerializer(typeof(Prefs)).Deserialize(fs);
                // The written defaults include 20 for MAXCheckUMUsers4VMThreads.
                Assert.Equal(20, written.MAXCheckUMUsers4VMThreads);
            }
        }

        [Fact]
        public void PrefsAreWrittenAndReadBack()
        {
            // The ports are never contacted here; they only have to survive the round trip through
            // prefs.xml in the tests folder.
            Prefs prefs = StandInPrefs(5060, 8080);
            prefs.RoundRobinSIPSvrs = true;
            prefs.specifiedPBXs.Add(new SpecifiedPBX { Extension = "1002", HostName = "pbx2", PortNumber = 5070 });
            prefs.excludedUsers.Add(new ObjectInfo { Name = "Bob Baker", AdsPath = Bob });
            Assert.True(prefs.SavePrefs());

            Prefs read;
            Assert.True(Prefs.LoadPrefs(out read));
            Assert.Equal(Paths.Ldap, read.Domain);
            Assert.True(read.RoundRobinSIPSvrs);
            Assert.Equal(5060, read.sipServers.Single().PortNumber);
            Assert.Equal("98", read.sipServers.Single().MWIOutcallOn);
            Assert.Equal("pbx2", read.specifiedPBXs.Single().HostName);
            Assert.Equal(Bob, read.excludedUsers.Single().AdsPath);
            File.Delete(Path.Combine(Paths.Tests, "prefs.xml"));
        }

        /// <summary>
        /// Jobs 1, 2, 5 and 8: the directory poll finds the five UM users the trial allows, an
        /// excluded user is never checked, a disabled account is checked once, Alice's lamps go on
        /// for her unread voice mail and off once it is read, and a stop turns every lamp off.
        /// </summary>
        [Fact]
        public void ServiceLightsAndClearsTheLampsOfTheDirectorysUsers()
        {
            using (StandInRun run = new StandInRun())
            {
                run.Prefs.TurnLampOffOnShutdown = true;
                run.Prefs.excludedUsers.Add(new ObjectInfo { Name = "Bob Baker", AdsPath = Bob });
                run.WritePrefs(run.Prefs);
                run.Start();

                // Event 500 lists the found users one per line after "are: ". Bob is listed even
                // though he is excluded, and Grace, whom the dialog test finds, is not.
                string users = run.WaitForEvent(500);
                Assert.Equal(new[] { "Alice Archer,1001@127.0.0.1", "Bob Baker,1003@127.0.0.1", "Carol Cole,1004@127.0.0.1", "Erin Ellis,1006@127.0.0.1", "Frank Ford,1007@127.0.0.1" },
                    users.Substring(users.IndexOf("are: ") + 5).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                // Alice has extensions 1001 and 1002, and both lamps must light for her unread
                // message.
                run.Pbx.WaitFor("Extension 1001: message waiting lamp ON");
                run.Pbx.WaitFor("Extension 1002: message waiting lamp ON");
                // Event 251 names Carol, whose account AdsLibReadsTheAccountStatus shows to be
                // disabled.
                run.WaitForEvent(251, "Carol Cole");

                run.SetVoiceMailRead(true);
                run.Pbx.WaitFor("Extension 1001: message waiting lamp OFF");
                run.Pbx.WaitFor("Extension 1002: message waiting lamp OFF");
                // Erin's mailbox has only an inbox. Waiting for its query means a check ran after
                // the message was read, before the per-user query counts are taken.
                run.Exchange.WaitFor("FindItem erin@example.local inbox: 0 item(s)");
                Assert.Equal(0, run.Exchange.Count("bob@example.local"));
                // Bob is never queried, and Carol exactly once, despite the repeated checks.
                Assert.Equal(1, run.Exchange.Count("carol@example.local"));

                run.Stop();
                // With TurnLampOffOnShutdown set, the stop turns off every found user's lamps,
                // including excluded Bob's 1003.
                foreach (string extension in new[] { "1001", "1002", "1003", "1004", "1006", "1007" })
                    run.Pbx.WaitFor("Extension " + extension + ": message waiting lamp OFF");
                // A single ON for 1001 shows the lamp is not relit on every check while the
                // message stays unread.
                Assert.Equal(1, run.Pbx.Count("Extension 1001: message waiting lamp ON"));
            }
        }

        /// <summary>Job 3: a server with MWIOutcallEnabled gets out-calls instead of NOTIFYs.</summary>
        [Fact]
        public void ServiceLightsTheLampsByOutCall()
        {
            using (StandInRun run = new StandInRun())
            {
                run.Prefs.sipServers[0].MWIOutcallEnabled = true;
                run.WritePrefs(run.Prefs);
                run.Start();

                // Alice's on-call to 98 rings from 1001, and the call from 1002 is seen cancelled.
                run.Pbx.WaitFor("Extension 98 rings, call from <sip:1001@127.0.0.1>");
                run.Pbx.WaitFor("Extension 98: call from <sip:1002@127.0.0.1> cancelled");
                run.SetVoiceMailRead(true);
                run.Pbx.WaitFor("Extension 99: call from <sip:1001@127.0.0.1> cancelled");
                // No NOTIFY lamp line at all may appear while out-calls are enabled.
                Assert.Equal(0, run.Pbx.Count("message waiting lamp"));
            }
        }

        /// <summary>Job 7: a plugin gets every call, PreferencesChanged after prefs.xml changes on disk.</summary>
        [Fact]
        public void ServiceCallsItsPlugins()
        {
            using (StandInRun run = new StandInRun())
            {
                // The plugin is loaded from the plugins folder, and calls.log is written next to
                // it. log reads as empty until that file exists.
                Directory.CreateDirectory(Path.Combine(run.Folder, "plugins"));
                File.Copy(Path.Combine(Paths.Tests, "plugin", "TestPlugin.dll"), Path.Combine(run.Folder, "plugins", "TestPlugin.dll"));
                string calls = Path.Combine(run.Folder, "plugins", "calls.log");
                Func<string> log = () => File.Exists(calls) ? File.ReadAllText(calls) : "";
                run.WritePrefs(run.Prefs);
                run.Start();

                // Event 700 naming RecordingPlugin is awaited before the plugin's log is read.
                run.WaitForEvent(700, "RecordingPlugin");
                Paths.WaitUntil(() => log().Contains("UMUserUpdate Alice Archer LampOn=True"), 60, "UMUserUpdate in " + log());
                // Starting must be the first call logged, ahead of any user update.
                Assert.StartsWith("Starting\n", log());
                Assert.Contains("NewUMUserFound Frank Ford 1007@127.0.0.1", log());

                // Rewriting prefs.xml while the service runs must reach the plugin with the new
                // AdsPollTime.
                run.Prefs.AdsPollTime = 2;
                run.WritePrefs(run.Prefs);
                Paths.WaitUntil(() => log().Contains("PreferencesChanged AdsPollTime=2"), 30, "PreferencesChanged in " + log());
                run.Stop();
                // After Stop, Stopping must be the plugin's last logged call.
                Assert.EndsWith("Stopping\n", log());
            }
        }

        /// <summary>
        /// Job 4: round robin takes the servers in priority order and wraps; a specified PBX
        /// carries its own extension while the user's other extension goes to a SIP server; with
        /// CheckSipServerBeforeSending the server is pinged (and so found Up) before the NOTIFY.
        /// </summary>
        [Fact]
        public void ServiceChoosesTheSipServer()
        {
            // Built in process, not started. The prefs and the last used priority are set by
            // reflection before DetermineSipServer is called directly.
            RenroVia.ExchangeMWI service = new RenroVia.ExchangeMWI();
            Prefs prefs = new Prefs { RoundRobinSIPSvrs = true };
            prefs.sipServers.Add(new SipServer { HostName = "two", Priority = 2 });
            prefs.sipServers.Add(new SipServer { HostName = "one", Priority = 1 });
            prefs.sipServers.Add(new SipServer { HostName = "three", Priority = 3 });
            Private.Set(service, "prefs", prefs);
            Private.Set(service, "intLastSipPriorityUsed", 1);
            // The list order is two, one, three, but choices follow priority. Starting after
            // priority 1 gives two (2), three (3), a wrap to one (1), then two again.
            Assert.Equal(new[] { "two", "three", "one", "two" },
                Enumerable.Range(0, 4).Select(i => ((SipServer)Private.Call(service, "DetermineSipServer", Type.EmptyTypes)).HostName));

            int sipPort = Paths.FreePort(), pbxPort = Paths.FreePort();
            string folder = Environment.CurrentDirectory;
            using (Program sipServer = Program.SipServer(sipPort))
            using (Program pbx = Program.SipServer(pbxPort))
            {
                prefs = new Prefs { CheckSipServerBeforeSending = true };
                // The server starts marked Down. CheckSipServerBeforeSending must ping it before
                // sending, which leaves it Up.
                prefs.sipServers.Add(new SipServer { HostName = "127.0.0.1", PortNumber = sipPort, State = SipServerStates.Down });
                // Alice's 1002 is given its own PBX, so only 1001 should go to the SIP server.
                prefs.specifiedPBXs.Add(new SpecifiedPBX { Extension = "1002", HostName = "127.0.0.1", PortNumber = pbxPort });
                Private.Set(service, "prefs", prefs);
                UMUser alice = new UMUser { AdsPath = Alice, Name = "Alice Archer" };
                alice.Numbers.Add("1001@127.0.0.1");
                alice.Numbers.Add("1002@127.0.0.1");
                try
                {
                    Environment.CurrentDirectory = Paths.Tests;   // the service starts SipNotifier.exe from its folder
                    Private.Call(service, "SendNotifySipMessage", new[] { typeof(bool), typeof(UMUser) }, true, alice);
                }
                finally
                {
                    // Restored in finally so other tests keep their working directory even if the
                    // call throws.
                    Environment.CurrentDirectory = folder;
                }
                sipServer.WaitFor("Extension 1001: message waiting lamp ON");
                pbx.WaitFor("Extension 1002: message waiting lamp ON");
                Assert.Equal(SipServerStates.Up, prefs.sipServers[0].State);
                Assert.Equal(0, sipServer.Count("1002"));
                Assert.Equal(0, pbx.Count("1001"));
            }
        }

        /// <summary>
        /// Job 6: an unreachable Exchange server gives warning 250 and the five-minute pace, so no
        /// second warning follows within seconds; the next check that gets an answer gives event
        /// 252 and the normal pace again.
        /// </summary>
        [Fact]
        public void ServiceWaitsForAnUnreachableExchangeServer()
        {
            using (ServiceRun run = new ServiceRun())
            {
                // Nothing listens on either free port, so the Exchange server is unreachable.
                run.WritePrefs(StandInPrefs(Paths.FreePort(), Paths.FreePort()));
                run.Start();
                run.WaitForEvent(250, "5 minutes");
                System.Threading.Thread.Sleep(5000);
                // Five seconds after the first warning, there is still only one event 250.
                Assert.Equal(1, run.Events().Count(e => e.Key == 250));
            }

            string eventLog = Path.Combine(Path.GetTempPath(), "exchangemwi-events-" + Guid.NewGuid().ToString("N"));
            // Set before the in-process service is created, so its event log entries land in a
            // folder this test can read and delete.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            RenroVia.ExchangeMWI service = new RenroVia.ExchangeMWI();
            int exchangePort = Paths.FreePort();
            Prefs prefs = StandInPrefs(Paths.FreePort(), exchangePort);
            Private.Set(service, "prefs", prefs);
            // A timer built with only a callback never fires until it is changed, and its callback
            // does nothing. CheckUMUsers4VM therefore runs only when the test calls it.
            Private.Set(service, "CheckUMUserForVoiceMailTimer", new System.Threading.Timer(state => { }));
            // Alice is put straight into umUsers, so no directory poll is needed before the check.
            UMUsers users = Private.Field<UMUsers>(service, "umUsers");
            users.Add(new UMUser { AdsPath = Alice, Name = "Alice Archer", EMail = "alice@example.local" });

            Private.Call(service, "CheckUMUsers4VM", new[] { typeof(object) }, (object)null);
            Assert.True(Private.Field<bool>(service, "bClientAccessServerDown"));
            Assert.Contains(ServiceRun.EventLogEntries(eventLog), e => e.Key == 250 && e.Value.Contains("5 minutes"));

            // Kept inside the event log folder, so the final Delete removes it as well.
            string mailboxes = Path.Combine(eventLog, "mailboxes.xml");
            WriteMailboxes(mailboxes, true);
            using (Program exchange = Program.Exchange(exchangePort, mailboxes))
            {
                Private.Call(service, "CheckUMUsers4VM", new[] { typeof(object) }, (object)null);
                Assert.False(Private.Field<bool>(service, "bClientAccessServerDown"));
                Assert.Contains(ServiceRun.EventLogEntries(eventLog), e => e.Key == 252);
            }
            Directory.Delete(eventLog, true);
        }

        /// <summary>Job 5's rule: an account is disabled when bit 2 of userAccountControl is set.</summary>
        [Fact]
        public void AdsLibReadsTheAccountStatus()
        {
            ADSLibLite adsLib = new ADSLibLite();
            bool enabled = false;
            // The same variable is passed by ref to both calls. It must read true for Alice and
            // false for Carol, whose account is disabled.
            adsLib.GetAccountStatus(Alice, ref enabled);
            Assert.True(enabled);
            adsLib.GetAccountStatus(Carol, ref enabled);
            Assert.False(enabled);
        }
    }
}
