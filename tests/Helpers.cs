/*
 * Shared plumbing for the test classes. Paths finds the tests and bin folders, hands out free
 * loopback ports, and polls conditions with a timeout. Private reads and writes fields and calls
 * methods by reflection. Program runs a bin/ executable under mono and collects stdout and stderr
 * into one locked list that WaitFor and Count search. ServiceRun copies bin/ into a fresh temp
 * folder and starts the service there under mono-service. It routes Mono's event log into that
 * folder, where EventLogEntries parses it back into (id, text) pairs. Test parallelization is
 * switched off for the whole assembly, so tests never run concurrently.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using RenroVia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExchangeMWI.Tests
{
    static class Paths
    {
        public static readonly string Tests = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Root = Path.GetFullPath(Path.Combine(Tests, "..", ".."));
        public static readonly string Bin = Path.Combine(Root, "bin");
        public const string Ldap = "127.0.0.1:3389";   // started by .ci/run (stubs/ldap/start.sh)
        /// <summary>
        /// Each test process starts at a different point in 20000–24999. For example, process id
        /// 12345 gives 20000 + 2345 = 22345, so the first port handed out is 22346.
        /// </summary>
        private static int nextPort = 20000 + Process.GetCurrentProcess().Id % 5000;

        /// <summary>A free loopback port under 32768 (SIPOutCall reads the port as Int16).</summary>
        public static int FreePort()
        {
            while (true)
            {
                // The counter is advanced before each probe, so no port is handed out twice in one
                // process, even across threads.
                int port = Interlocked.Increment(ref nextPort);
                try
                {
                    // Binding and releasing the port proves it was free. A SocketException means
                    // it is taken, and the loop tries the next number.
                    TcpListener l = new TcpListener(IPAddress.Loopback, port);
                    l.Start();
                    l.Stop();
                    return port;
                }
                catch (SocketException) { }
            }
        }

        /// <summary>
        /// Polls every 200 ms. Once the deadline passes, Assert.True throws with "Timed out waiting
        /// for" plus what, which fails the test.
        /// </summary>
        public static void WaitUntil(Func<bool> done, int seconds, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>AdsPaths of the directory stand-in's users (stubs/ldap/directory.ldif).</summary>
    static class AdsPaths
    {
        public const string Alice = "ldap://127.0.0.1:3389/cn=Alice Archer,dc=example,dc=local";
        public const string Bob = "ldap://127.0.0.1:3389/cn=Bob Baker,dc=example,dc=local";
        public const string Carol = "ldap://127.0.0.1:3389/cn=Carol Cole,dc=example,dc=local";
    }

    /// <summary>Private members of the programs' classes, as their own code uses them.</summary>
    static class Private
    {
        /// <summary>
        /// Public and non-public instance members of the object's runtime type. A name that is not
        /// found gives null and then a NullReferenceException.
        /// </summary>
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, Flags).GetValue(o);
        }

        public static void Set(object o, string name, object value)
        {
            o.GetType().GetField(name, Flags).SetValue(o, value);
        }

        /// <summary>
        /// The types array picks the overload; pass Type.EmptyTypes for a parameterless method.
        /// </summary>
        public static object Call(object o, string method, Type[] types, params object[] args)
        {
            return o.GetType().GetMethod(method, Flags, null, types, null).Invoke(o, args);
        }
    }

    /// <summary>A program of bin/ run under mono, its output collected.</summary>
    class Program : IDisposable
    {
        private readonly List<string> lines = new List<string>();
        public readonly Process Process;

        public Program(string exe, string args, string folder = null, IDictionary<string, string> env = null)
        {
            folder = folder ?? Paths.Bin;
            // The executable path is quoted so folders with spaces work. args is appended as given
            // and must do its own quoting.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, exe) + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = folder;
            // Lets Mono resolve file paths case-insensitively and accept backslashes.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Caller-supplied variables are applied last, so they can override MONO_IOMAP.
            foreach (var e in env ?? new Dictionary<string, string>()) psi.EnvironmentVariables[e.Key] = e.Value;
            Process = new Process { StartInfo = psi };
            // Both handlers run on pool threads and share one list, hence the lock. A null Data
            // marks the end of a stream and is not stored.
            Process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            Process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            Process.Start();
            // Asynchronous reading must start after Start, or the redirected pipes could fill and
            // block the child.
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        /// <summary>
        /// A snapshot taken under the lock, one line per collected output line.
        /// </summary>
        public string Output { get { lock (lines) return string.Join("\n", lines); } }

        public void WaitFor(string text, int seconds = 30)
        {
            Paths.WaitUntil(() => Output.Contains(text), seconds, "\"" + text + "\" in:\n" + Output);
        }

        public int Count(string text)
        {
            lock (lines) return lines.Count(l => l.Contains(text));
        }

        /// <summary>Waits for the end; the output is complete afterwards.</summary>
        public void WaitForExit(int seconds)
        {
            // The timed wait can return before the output handlers finish. The untimed call that
            // follows waits for the redirected streams to drain, which makes Output complete.
            Assert.True(Process.WaitForExit(seconds * 1000), "Still running:\n" + Output);
            Process.WaitForExit();
        }

        public void Dispose()
        {
            // Kills only a process that is still running, so disposing after WaitForExit does
            // nothing more.
            if (!Process.HasExited) Process.Kill();
        }

        public static Program SipServer(int port)
        {
            Program p = new Program("SipServerStub.exe", port.ToString());
            p.WaitFor("listening");
            return p;
        }

        public static Program Exchange(int port, string mailboxFile)
        {
            Program p = new Program("EwsStub.exe", port + " \"" + mailboxFile + "\"");
            p.WaitFor("listening");
            return p;
        }
    }

    /// <summary>
    /// The service in a folder of its own (a copy of bin/), started under mono-service as the
    /// README starts it, its event log kept in the folder's eventlog/.
    /// </summary>
    class ServiceRun : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each run gets a distinct folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "exchangemwi-" + Guid.NewGuid().ToString("N"));
        public Program Service;

        public ServiceRun()
        {
            Directory.CreateDirectory(Folder);
            // Copies only the top-level .exe, .dll and .config files of bin/; subfolders are not
            // copied.
            foreach (string f in Directory.GetFiles(Paths.Bin).Where(f => f.EndsWith(".exe") || f.EndsWith(".dll") || f.EndsWith(".config")))
                File.Copy(f, Path.Combine(Folder, Path.GetFileName(f)));
        }

        public void WritePrefs(Prefs prefs)
        {
            using (StreamWriter w = new StreamWriter(Path.Combine(Folder, "prefs.xml")))
                new XmlSerializer(typeof(Prefs)).Serialize(w, prefs);
        }

        public void Start()
        {
            // MONO_EVENTLOG_TYPE=local:path makes Mono's EventLog write entries as files under
            // that path, which Events reads back.
            Service = new Program("mono-service.exe", "-l:ExchangeMWI.lock ExchangeMWI.exe", Folder,
                new Dictionary<string, string> { { "MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "eventlog") } });
        }

        /// <summary>Sends SIGTERM, on which the service host runs OnStop.</summary>
        public void Stop()
        {
            Process.Start("kill", "-TERM " + Service.Process.Id).WaitForExit();
            // Allows up to a minute for the shutdown, and then fails with the collected output.
            Service.WaitForExit(60);
        }

        public List<KeyValuePair<int, string>> Events()
        {
            return EventLogEntries(Path.Combine(Folder, "eventlog"));
        }

        public string WaitForEvent(int id, string text = "", int seconds = 60)
        {
            string found = null;
            // The assignment inside the condition keeps the matched entry's text for the return
            // value. The failure message is built once, when WaitUntil is called.
            Paths.WaitUntil(() => (found = Events().Where(e => e.Key == id && e.Value.Contains(text)).Select(e => e.Value).FirstOrDefault()) != null,
                seconds, "event " + id + " " + text + "; events:\n" + string.Join("\n", Events().Select(e => e.Key + " " + e.Value)) + "\n" + Service.Output);
            return found;
        }

        /// <summary>The entries Mono wrote with MONO_EVENTLOG_TYPE=local:folder, oldest first.</summary>
        public static List<KeyValuePair<int, string>> EventLogEntries(string folder)
        {
            string log = Path.Combine(folder, "Application");
            // No Application folder means nothing has been logged yet, and the result is an empty
            // list.
            if (!Directory.Exists(log)) return new List<KeyValuePair<int, string>>();
            // Files are sorted by their numeric names, so 10.log comes after 9.log rather than
            // after 1.log. Files of six lines or fewer are skipped. The id is the part of the
            // first line after its first colon, and the text is every line from the seventh on,
            // with trailing NULs and newlines trimmed.
            return Directory.GetFiles(log, "*.log")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(f => File.ReadAllLines(f))
                .Where(l => l.Length > 6)
                .Select(l => new KeyValuePair<int, string>(int.Parse(l[0].Split(':')[1]), string.Join("\n", l.Skip(6)).Trim('\0', '\n')))
                .ToList();
        }

        public virtual void Dispose()
        {
            if (Service != null) Service.Dispose();
            // An IOException while deleting is ignored, so disposal still finishes.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
