/*
 * Starts the Worker against the program's own folder and checks its start-up work: the path files
 * it creates, the SameSeries folders it sets up in listed company folders, how it trims
 * SharedFolderPath.txt, which old logs it deletes, and how the installer registers it.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace SameSeriesVoucherProcessor.Tests
{
    public class ServiceTests : ServiceTestBase
    {
        [Fact]
        public void StartCreatesThePathFilesAndStopIsLogged()
        {
            // The base constructor wrote both files empty; deleting them shows that start creates
            // them.
            File.Delete(Path.Combine(BaseDir, "Datapath.txt"));
            File.Delete(Path.Combine(BaseDir, "SharedFolderPath.txt"));

            StartWorker();

            Assert.True(File.Exists(Path.Combine(BaseDir, "Datapath.txt")));
            Assert.True(File.Exists(Path.Combine(BaseDir, "SharedFolderPath.txt")));
            Assert.Contains("|Service starting...", Log);
            Assert.Contains("|Service started.", Log);

            Worker.CallOnStop();
            // Cleared so Dispose doesn't stop the Worker a second time.
            Worker = null;
            Assert.Contains("|Service stopped.", Log);
        }

        [Fact]
        public void CompanyFoldersGetSameSeriesIncludingOnesAddedWhileRunning()
        {
            // No mapping lines, so UserMapping.txt starts empty; the test still expects all three
            // files.
            string company = Company("listed");

            StartWorker();

            foreach (string file in new[] { "DataSender.txt", "DataReceiver.txt", "UserMapping.txt" })
                Assert.True(File.Exists(Path.Combine(company, "SameSeries", file)), file);

            string added = Path.Combine(Root, "added");
            Directory.CreateDirectory(added);
            // A folder listed after start is expected to get its SameSeries within WaitFor's
            // default 20 seconds.
            File.AppendAllText(Path.Combine(BaseDir, "Datapath.txt"), added + Environment.NewLine);

            WaitFor(() => File.Exists(Path.Combine(added, "SameSeries", "DataReceiver.txt")), "the added folder's SameSeries");
        }

        [Fact]
        public void SharedFolderPathKeepsOnlyTheFirstUsableFolderWhenNotOnline()
        {
            string missing = Path.Combine(Root, "missing");
            string first = Path.Combine(Root, "first");
            string second = Path.Combine(Root, "second");
            Directory.CreateDirectory(first);
            Directory.CreateDirectory(second);
            string sharedFile = Path.Combine(BaseDir, "SharedFolderPath.txt");
            // Order matters: the missing folder is expected to be skipped and first kept, with
            // second dropped from the file and left without SameSeries.
            File.WriteAllLines(sharedFile, new[] { missing, first, second });

            StartWorker();

            Assert.Equal(new[] { first }, File.ReadAllLines(sharedFile));
            Assert.True(Directory.Exists(Path.Combine(first, "SameSeries")));
            Assert.False(Directory.Exists(Path.Combine(second, "SameSeries")));
        }

        [Fact]
        public void StartDeletesLogsOlderThanThirtyDays()
        {
            // 31 days back falls past the thirty-day limit and 29 days falls inside it; both names
            // follow LogFile's pattern.
            string old = Path.Combine(BaseDir, "Logs", $"ProducerErrorLog_{DateTime.Now.AddDays(-31):yyyy-MM-dd}.txt");
            string recent = Path.Combine(BaseDir, "Logs", $"ProducerErrorLog_{DateTime.Now.AddDays(-29):yyyy-MM-dd}.txt");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");

            StartWorker();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            // Removes the kept log so it doesn't stay behind in the shared Logs folder.
            File.Delete(recent);
        }

        [Fact]
        public void InstallerRegistersTheWorkerAsAnAutomaticLocalSystemService()
        {
            Installer[] installers = new ProjectInstaller().Installers.Cast<Installer>().ToArray();

            ServiceInstaller service = installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new TestWorker().ServiceName, service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
        }
    }
}
