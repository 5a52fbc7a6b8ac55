/*
 * Drives the Worker end to end with the ERP classes that append to ErpReceivedMessages.txt. Users
 * from UserMapping.txt log in over XMPP, a peer sends them messages, and the tests check which
 * lines reach the ERP file and which land in the company's DataReceiver.txt. A fresh Guid in each
 * message tells this run's lines apart, since the ERP file sits beside the program and keeps
 * earlier tests' lines.
 */
using System;
using System.IO;
using Xunit;

namespace SameSeriesVoucherProcessor.Tests
{
    public class ErpTests : ServiceTestBase
    {
        private static readonly string ErpFile = Path.Combine(BaseDir, "ErpReceivedMessages.txt");

        [Fact]
        public void ReceivedMessagesReachTheErpOrAreQueued()
        {
            StartConfigService();
            string missing = Path.Combine(Root, "missing");
            // One user per provider: provider 1 opens the data path Root, provider 2 opens a
            // database server with a user and password, and the third user's provider 1 folder
            // doesn't exist, so openDB throws.
            string company = Company("receive",
                Mapping("u-recv1", "1", Root),
                Mapping("u-recv2", "2", "dbserver", "sa", "dbpassword"),
                Mapping("u-recv3", "1", missing));
            StartWorker();
            foreach (string user in new[] { "u-recv1", "u-recv2", "u-recv3" })
                WaitForLog("|Connected XMPP user: " + user);
            var peer = ConnectPeer();

            string id = Guid.NewGuid().ToString();
            peer.SendMessage("u-recv1@localhost", "one " + id);
            peer.SendMessage("u-recv2@localhost", "two " + id);
            peer.SendMessage("u-recv3@localhost", "three " + id);

            // Provider 1 records its data path as the database field, so the expected line is
            // C-u-recv1|2026|Root|one id.
            WaitFor(() => ReadShared(ErpFile).Contains($"C-u-recv1|2026|{Root}|one {id}"), "provider 1 message at the ERP");
            WaitFor(() => ReadShared(ErpFile).Contains($"C-u-recv2|2026|dbserver|two {id}"), "provider 2 message at the ERP");
            // The failed message is expected back as user,message.
            string receiver = Path.Combine(company, "SameSeries", "DataReceiver.txt");
            WaitFor(() => ReadShared(receiver).Contains($"u-recv3,three {id}"), "the failed message in DataReceiver.txt");
            Assert.DoesNotContain("three " + id, ReadShared(ErpFile));
        }

        [Fact]
        public void DataReceiverLinesAreRetriedUntilTheFileIsEmpty()
        {
            StartConfigService();
            string company = Company("retry", Mapping("u-retry", "1", Root));
            StartWorker();
            string receiver = Path.Combine(company, "SameSeries", "DataReceiver.txt");

            string id = Guid.NewGuid().ToString();
            // The middle line has no comma and is expected to be dropped; the last line shows that
            // only the first comma splits the user from the message.
            File.WriteAllLines(receiver, new[] { "u-retry,first " + id, "no comma " + id, "u-retry,second, with comma " + id });

            WaitFor(() => ReadShared(ErpFile).Contains($"C-u-retry|2026|{Root}|second, with comma {id}"), "both lines at the ERP", 30);
            Assert.Contains($"C-u-retry|2026|{Root}|first {id}", ReadShared(ErpFile));
            Assert.Contains("|Invalid line format removed: no comma " + id, Log);
            WaitFor(() => ReadShared(receiver) == "", "an empty DataReceiver.txt");

            // u-unknown has no mapping, so its line is expected to stay in the file.
            File.WriteAllText(receiver, "u-unknown,kept " + id + Environment.NewLine);
            WaitForLog("|No DB info found for user u-unknown");
            WaitForLog("|Processing failed for u-unknown, will retry later.");
            WaitFor(() => ReadShared(receiver).Contains("u-unknown,kept " + id), "the unknown user's line kept");

            // The next retry finds DataReceiver.txt locked when it writes the line back: the line
            // stays in the moved file. The Worker waits for its user map in between.
            Assert.Equal(new[] { "u-unknown,kept " + id },
                LinesKeptWhileLocked(receiver, "xmppUserInfoMap", "|Could not write unprocessed lines back to " + receiver));
        }
    }
}
