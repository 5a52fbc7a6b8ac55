/*
 * Holds one set of data-folder file paths, the file watchers for them, and the processing state
 * and lock they share. It also defines a reply shape that carries a status, an XMPP host and port,
 * and message text. The fields are public and mutable, so callers must coordinate through the
 * shared lock object.
 */
using System;
using System.IO;

namespace SameSeriesVoucherService
{
    /// <summary>
    /// Plain data shape with no logic; the port is an int and the other values are strings.
    /// </summary>
    public class XMPPConfigResponse
    {
        public string Status { get; set; }
        public string XMPPHost { get; set; }
        public int XMPPPort { get; set; }
        public string Note { get; set; }
        public string Message { get; set; }
    }

    public class DataPathContext
    {
        // Paths
        public string CompanyRootPath { get; set; }
        public string SameSeriesPath { get; set; }
        public string SenderFile { get; set; }
        public string ReceiverFile { get; set; }
        public string UserMappingFile { get; set; }

        // Watchers
        public FileSystemWatcher SenderWatcher { get; set; }
        public FileSystemWatcher ReceiverWatcher { get; set; }
        public FileSystemWatcher UserWatcher { get; set; }

        // State
        public int IsReceiverProcessing = 0;
        public int IsSenderProcessing = 0;
        /// <summary>
        /// DateTime.MinValue marks that no event has been recorded yet, so any time elapsed since
        /// it counts as very long.
        /// </summary>
        public DateTime LastSenderEvent = DateTime.MinValue;
        public DateTime LastUserEvent = DateTime.MinValue;
        public DateTime LastReceiverEvent = DateTime.MinValue;

        // Lock
        public readonly object WatcherLock = new object();
    }
}
