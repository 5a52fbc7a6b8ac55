/*
 * Checks the Worker's XMPP side: how settings from the configuration service are taken or their
 * failure logged, which UserMapping.txt users log in, and how DataSender.txt lines are sent to
 * mapp-user or kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SameSeriesVoucherProcessor.Tests
{
    public class XmppTests : ServiceTestBase
    {
        [Fact]
        public void SettingsComeFromTheConfigurationServiceOrTheFailureIsLogged()
        {
            // No configuration service runs yet, so loading must fail; the regex only needs some
            // non-blank reason after the colon.
            StartWorker();
            Assert.Matches(@"\|Failed to load XMPP config from API: \S", Log);
            Worker.CallOnStop();

            // An empty host makes the service answer Status Error, whose Message the log is
            // expected to carry.
            StartConfigService("");
            StartWorker();
            Assert.Contains("|Failed to load XMPP config from API: API returned error: No XMPP host is configured.", Log);
            Worker.CallOnStop();

            Company("settings", Mapping("u-settings", "1", Root));
            StartConfigService("localhost", "5222", "Test note");
            StartWorker();
            Assert.Contains("|Note: Test note", Log);
            WaitForLog("|Connected XMPP user: u-settings");
        }

        [Fact]
        public void UsersOfUserMappingLogInAndShortLinesAreSkipped()
        {
            StartConfigService();
            // The first line has only eight fields, ending at the ERP path with no provider
            // fields, and is expected to be skipped without any log of its user.
            string company = Company("logins", "C~|~Short~|~2026~|~B1~|~u-short~|~secret~|~1~|~/opt/erp", Mapping("u-login", "1", Root));

            StartWorker();
            WaitForLog("|Connected XMPP user: u-login");
            Assert.DoesNotContain("u-short", Log);

            File.AppendAllText(Path.Combine(company, "SameSeries", "UserMapping.txt"), Mapping("u-login-late", "1", Root) + Environment.NewLine);
            WaitForLog("|Connected XMPP user: u-login-late");
        }

        [Fact]
        public void DataSenderLinesReachMappUserFromTheirUser()
        {
            StartConfigService();
            string company = Company("send", Mapping("u-send", "1", Root));
            StartWorker();
            WaitForLog("|Connected XMPP user: u-send");
            ConnectPeer();

            string line = "sale|u-send|" + Guid.NewGuid();
            string sender = Path.Combine(company, "SameSeries", "DataSender.txt");
            // bad|line has two fields where the others have three and is expected to be removed;
            // u-offline is not in UserMapping.txt, so its line should return to the file.
            File.WriteAllLines(sender, new[] { line, "bad|line", "sale|u-offline|V-2" });

            WaitFor(() => PeerMessages.Any(m => m.Message.Body == line), "the line at mapp-user");
            // StartsWith leaves room for the resource after the bare address.
            Assert.StartsWith("u-send@localhost", PeerMessages.First(m => m.Message.Body == line).Jid.ToString());
            WaitForLog("|Removed invalid line format: bad|line");
            WaitFor(() => ReadShared(sender).Contains("sale|u-offline|V-2"), "the unsent line back in DataSender.txt");

            // A DataSender.txt locked when the unsent line is written back: the line stays in the
            // moved file. The Worker waits for its client map in between.
            Thread.Sleep(600); // past the watcher's half-second debounce
            Assert.Equal(new[] { "sale|u-offline|V-3" },
                LinesKeptWhileLocked(sender, "connectedClients", "|Could not write failed entries back to " + sender,
                    () => File.WriteAllText(sender, "sale|u-offline|V-3" + Environment.NewLine)));
        }
    }
}
