using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Sharp.Xmpp.Client;
using Xunit;

// The tests share the program's folder, its Datapath.txt and its log, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SameSeriesVoucherProcessor.Tests
{
    /// <summary>
    /// The real Worker, started and stopped as the service host does.
    /// </summary>
    public class TestWorker : SameSeriesVoucherService.Worker
    {
        public void CallOnStart() => OnStart(new string[0]);
        public void CallOnStop() => OnStop();
    }

    /// <summary>
    /// Each test gets its own company folders under Root; the XMPP users that the tests log in are
    /// registered in prosody by run.sh, each with the password "secret".
    /// </summary>
    public abstract class ServiceTestBase : IDisposable
    {
        protected static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        protected static readonly string LogFile =
            Path.Combine(BaseDir, "Logs", $"ProducerErrorLog_{DateTime.Now:yyyy-MM-dd}.txt");
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "sameseries-" + Guid.NewGuid().ToString("N"));
        protected readonly ConcurrentQueue<MessageEventArgs> PeerMessages = new ConcurrentQueue<MessageEventArgs>();
        protected TestWorker Worker;
        private readonly int logStart;
        private Process configService;
        private XmppClient peer;

        protected ServiceTestBase()
        {
            Directory.CreateDirectory(Root);
            logStart = ReadShared(LogFile).Length;
            File.WriteAllText(Path.Combine(BaseDir, "Datapath.txt"), "");
            File.WriteAllText(Path.Combine(BaseDir, "SharedFolderPath.txt"), "");
        }

        /// <summary>
        /// What the service has logged since this test began.
        /// </summary>
        protected string Log => ReadShared(LogFile).Substring(logStart);

        protected static string ReadShared(string path)
        {
            if (!File.Exists(path))
                return "";
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        protected void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, $"Timed out waiting for {what}. Log:\n{Log}");
                Thread.Sleep(100);
            }
        }

        protected void WaitForLog(string text, int seconds = 20) => WaitFor(() => Log.Contains(text), text, seconds);

        /// <summary>
        /// Holds the Worker's private map workerField, which it takes between moving file's lines
        /// out (after start) and writing them back, locks file meanwhile, and once logText is logged
        /// returns the lines kept in the moved file.
        /// </summary>
        protected string[] LinesKeptWhileLocked(string file, string workerField, string logText, Action start = null)
        {
            string folder = Path.GetDirectoryName(file);
            string moved = Path.GetFileName(file) + "*.tmp";
            object map = typeof(SameSeriesVoucherService.Worker)
                .GetField(workerField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Worker);
            FileStream locked;
            lock (map)
            {
                start?.Invoke();
                WaitFor(() => Directory.GetFiles(folder, moved).Any(), Path.GetFileName(file) + " moved");
                locked = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            using (locked)
                WaitForLog(logText);
            return File.ReadAllLines(Directory.GetFiles(folder, moved).Single());
        }

        /// <summary>
        /// A company folder listed in Datapath.txt, with these UserMapping.txt lines.
        /// </summary>
        protected string Company(string name, params string[] userMappingLines)
        {
            string path = Path.Combine(Root, name);
            Directory.CreateDirectory(Path.Combine(path, "SameSeries"));
            File.WriteAllLines(Path.Combine(path, "SameSeries", "UserMapping.txt"), userMappingLines);
            File.AppendAllText(Path.Combine(BaseDir, "Datapath.txt"), path + Environment.NewLine);
            return path;
        }

        /// <summary>
        /// A UserMapping.txt line for company "C-user", financial year 2026; the provider's own
        /// fields follow.
        /// </summary>
        protected static string Mapping(string user, string provider, params string[] providerFields) =>
            string.Join(GlobalConst.FLD_SEPARATOR, new[] { "C-" + user, "Company " + user, "2026", "B1", user, "secret", provider, "/opt/erp" }
                .Concat(providerFields));

        protected void StartWorker()
        {
            Worker = new TestWorker();
            Worker.CallOnStart();
        }

        /// <summary>
        /// Starts the configuration service stand-in at APIBaseUrl with these arguments, in place of
        /// the one that runs.
        /// </summary>
        protected void StartConfigService(params string[] args)
        {
            StopConfigService();
            string url = ConfigurationManager.AppSettings["APIBaseUrl"];
            string arguments = string.Join(" ", new[] { Path.Combine(BaseDir, "ConfigService.exe"), url }
                .Concat(args).Select(a => "\"" + a + "\""));
            configService = Process.Start(new ProcessStartInfo("mono", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            configService.StandardOutput.ReadLine(); // "Listening on ..."
        }

        /// <summary>
        /// Logs in as mapp-user, the peer that the service sends DataSender.txt lines to.
        /// </summary>
        protected XmppClient ConnectPeer()
        {
            peer = new XmppClient(hostname: "localhost", username: "mapp-user", password: "secret", port: 5222, tls: true);
            peer.Connect();
            peer.Message += (s, e) => PeerMessages.Enqueue(e);
            return peer;
        }

        private void StopConfigService()
        {
            if (configService == null)
                return;
            configService.Kill();
            configService.WaitForExit();
        }

        public void Dispose()
        {
            Worker?.CallOnStop();
            peer?.Dispose();
            StopConfigService();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
