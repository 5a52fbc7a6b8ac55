/*
 * Runs as a Windows service that relays voucher lines between company data folders and an XMPP
 * server. Folder roots come from two text files beside the executable, and each root gets a
 * SameSeries folder whose sender, receiver and user-mapping files are watched. Lines added to the
 * sender file are moved aside, sent through the mapped user's XMPP client and re-queued if sending
 * fails. Messages arriving on a client go to a COM interface that opens the company database, and
 * failures are queued as lines in the receiver file for later retries. Clients, ping timers and
 * user details are shared across threads in dictionaries that are locked on themselves, and
 * failures are written to a daily log rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Configuration;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Sharp.Xmpp.Client;
using Sharp.Xmpp.Core;
using Microsoft.VisualBasic;
using System.Threading;
using Sharp.Xmpp;
using System.Net.Http;
using Newtonsoft.Json;
using SameSeriesVoucherProcessor;

namespace SameSeriesVoucherService
{
    public class Worker : ServiceBase
    {
        /// <summary>
        /// Folder for the daily log files, built in the constructor from the ErrorLogFolderName
        /// setting under the executable's directory; Log and CleanupOldLogFiles both use it.
        /// </summary>
        private string logFolderPath;
        /// <summary>
        /// Host and port are set only by LoadXMPPConfigFromAPI. While the host is null or empty,
        /// ConnectXmppUser asks the API again before it builds a client.
        /// </summary>
        private string xmppHost;
        private int xmppPort;
        /// <summary>
        /// Endpoint read from the APIBaseUrl setting; an empty value makes every config load fail
        /// and log instead of calling out.
        /// </summary>
        private string apiBaseUrl;

        private FileSystemWatcher voucherWatcher;
        private FileSystemWatcher xmppUserWatcher;
        private FileSystemWatcher mobvchWatcher;
        /// <summary>
        /// Live XMPP clients keyed by the lower-cased user name. Every read and write takes a lock
        /// on this dictionary because senders, ping timers, reconnect tasks and OnStop run on
        /// different threads.
        /// </summary>
        private readonly Dictionary<string, XmppClient> connectedClients = new Dictionary<string, XmppClient>();
        /// <summary>
        /// One ping timer per user, replaced on each new connection and removed by
        /// ScheduleReconnect and OnStop while they hold a lock on this dictionary.
        /// </summary>
        private readonly Dictionary<string, System.Threading.Timer> pingTimers = new Dictionary<string, System.Threading.Timer>();
        /// <summary>
        /// Company and database details per lower-cased user, filled from every UserMapping.txt.
        /// The map is shared by all data paths, so when two mapping files name the same user the
        /// last one read wins, and incoming messages for that user open that company's database.
        /// </summary>
        private readonly Dictionary<string, GlobalConst.XmppUserInfo> xmppUserInfoMap = new Dictionary<string, GlobalConst.XmppUserInfo>();

        private static int _activeThreadCount = 0;
        /// <summary>
        /// Loaded data paths keyed by the trimmed root text exactly as written in the path files,
        /// using the default ordinal comparer, so two spellings that differ only in case count as
        /// different roots. Reloads only add entries, so a root taken out of a file keeps its
        /// context and watchers until OnStop. The dictionary is also the lock that keeps reloads
        /// from overlapping.
        /// </summary>
        private Dictionary<string, DataPathContext> _dataPaths
            = new Dictionary<string, DataPathContext>();
        private FileSystemWatcher _datapathWatcher;
        private FileSystemWatcher _sharedPathWatcher;
        /// <summary>
        /// Guards the two reload timestamps below, so the one-second debounce check and its update
        /// happen together when watcher events arrive on several threads.
        /// </summary>
        private readonly object _reloadLock = new object();
        private DateTime _lastDatapathReload = DateTime.MinValue;
        private DateTime _lastSharedPathReload = DateTime.MinValue;
        public DateTime LastSenderEvent = DateTime.MinValue;
        public DateTime LastReceiverEvent = DateTime.MinValue;
        public DateTime LastUserEvent = DateTime.MinValue;
        private readonly object _receiverFileLock = new object();

        /// <summary>
        /// Sets the service name, makes sure the log folder exists and loads the XMPP settings.
        /// OnStart loads the settings again, so when that later call succeeds its values are the
        /// ones in use.
        /// </summary>
        public Worker()
        {
            ServiceName = "SameSeriesVoucherProcessor";

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            logFolderPath = Path.Combine(baseDir, ConfigurationManager.AppSettings["ErrorLogFolderName"]);
            apiBaseUrl = ConfigurationManager.AppSettings["APIBaseUrl"];

            if (!Directory.Exists(logFolderPath))
            {
                Directory.CreateDirectory(logFolderPath);
            }

            // Load XMPP config from API
            LoadXMPPConfigFromAPI();
        }

        /// <summary>
        /// Fetches the XMPP host and port with a blocking GET on the configured URL, sending a
        /// fixed SC header and waiting at most 30 seconds. Only an HTTP success whose JSON has
        /// Status exactly "Success" (case-sensitive) updates the fields. A missing URL, an error
        /// status, an unparsable body or any other exception ends in one log line, and host and
        /// port then keep their earlier values, which are null and 0 before the first success.
        /// </summary>
        private void LoadXMPPConfigFromAPI()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(apiBaseUrl))
                {
                    throw new Exception("API Base URL is not configured in app.config");
                }

                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    client.DefaultRequestHeaders.Add("SC", "1033");

                    // Blocks on the async calls, because this method and all of its callers are
                    // synchronous.
                    HttpResponseMessage response = client.GetAsync(apiBaseUrl).GetAwaiter().GetResult();

                    if (response.IsSuccessStatusCode)
                    {
                        string jsonResult = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        XMPPConfigResponse config = JsonConvert.DeserializeObject<XMPPConfigResponse>(jsonResult);

                        if (config != null && config.Status == "Success")
                        {
                            xmppHost = config.XMPPHost;
                            xmppPort = config.XMPPPort;

                            if (!string.IsNullOrEmpty(config.Note))
                            {
                                Log("Service", $"Note: {config.Note}");
                            }
                        }
                        else
                        {
                            // A null deserialization result falls back to a generic message, so
                            // the thrown text is never empty.
                            string apiMessage = config?.Message ?? "Unknown error from API";
                            throw new Exception($"API returned error: {apiMessage}");
                        }
                    }
                    else
                    {
                        throw new Exception($"API request failed with status code: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Error", "Failed to load XMPP config from API: " + ex.Message);
            }
        }

        /// <summary>
        /// Order matters here. Old logs are trimmed before the first entry is written, and the API
        /// config is refreshed before any client connects. The master watchers start before the
        /// first load, so an edit made while paths load still triggers a reload, which then waits
        /// for the lock in LoadAllDataPaths.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            CleanupOldLogFiles();
            Log("Service", "Service starting...");

            LoadXMPPConfigFromAPI();
            SetupMasterPathWatchers();
            LoadAllDataPaths();

            Log("Service", "Service started.");
        }
        /// <summary>
        /// Reads one path file from the executable's directory. For each non-blank line it checks
        /// access, builds the SameSeries folder with its three files, stores a DataPathContext,
        /// starts the watchers and connects the users in the mapping file. Only
        /// SharedFolderPath.txt is pruned, and in offline mode (BusyOnlineMode not "true") it keeps
        /// at most one usable path. Example, offline: lines A and B are reachable and C is not, so
        /// A is loaded and B and C are removed from the file.
        /// </summary>
        private void LoadPathsFromFile(string fileName)
        {
            bool isSharedFile = fileName.Equals("SharedFolderPath.txt", StringComparison.OrdinalIgnoreCase);
            bool busyOnlineMode = string.Equals(
                ConfigurationManager.AppSettings["BusyOnlineMode"],
                "true",
                StringComparison.OrdinalIgnoreCase);

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string pathFile = Path.Combine(baseDir, fileName);

            // ----------------------------
            // Ensure path file exists
            // ----------------------------
            try
            {
                if (!File.Exists(pathFile))
                {
                    // A missing file is created empty. That loads nothing this time, but it gives
                    // later edits a file whose changes the master watcher reports.
                    File.WriteAllText(pathFile, string.Empty);
                    Log("Service", $"{fileName} not found. Created empty file.");
                }
            }
            catch (Exception ex)
            {
                Log("ERROR", $"Failed to ensure {fileName}: {ex.Message}");
                return; // stop processing if file cannot be ensured
            }

            string[] paths;
            try
            {
                paths = File.ReadAllLines(pathFile);
            }
            catch (Exception ex)
            {
                Log("ERROR", $"Failed reading {fileName}: {ex.Message}");
                return;
            }

            var invalidRemotePaths = new List<string>();
            var extraAllowedRemotePaths = new List<string>();
            // Set by the first reachable shared path in offline mode; any later reachable path in
            // the same file is collected for removal instead of being loaded.
            bool remoteProcessedOne = false;

            foreach (var rawPath in paths)
            {
                var trimmedPath = rawPath?.Trim();
                if (string.IsNullOrEmpty(trimmedPath))
                    continue;

                try
                {
                    // ---------- ACCESS CHECK ----------
                    if (!Directory.Exists(trimmedPath) || !HasDirectoryAccess(trimmedPath))
                    {
                        Log("ERROR", $"No access to path: {trimmedPath}");

                        if (isSharedFile)
                        {
                            // if shared folder path is not available → mark for removal
                            invalidRemotePaths.Add(trimmedPath);
                        }

                        continue; // DO NOT TOUCH DATAPATH.TXT
                    }

                    // ---------- SHARED FOLDER + OFFLINE MODE SAFETY ----------
                    if (isSharedFile && !busyOnlineMode)
                    {
                        if (remoteProcessedOne)
                        {
                            Log("WARN",
                                $"Extra path ignored and will be removed from SharedFolderPath.txt: {trimmedPath}");
                            extraAllowedRemotePaths.Add(trimmedPath);
                            continue;
                        }

                        // The flag is set before the duplicate check, so on a reload the first
                        // path, already loaded, still counts as the one allowed path and later
                        // lines are still pruned.
                        remoteProcessedOne = true;
                    }

                    // ---------- DUPLICATE CHECK ----------
                    if (_dataPaths.ContainsKey(trimmedPath))
                    {
                        // LoadAllDataPaths reads Datapath.txt first, so a root listed in both
                        // files is loaded from Datapath.txt and ignored here for the shared file.
                        // Every reload also reaches this line for each root loaded earlier.
                        Log("INFO", $"Duplicate datapath ignored: {trimmedPath}");
                        continue;
                    }

                    // ---------- BUILD PATHS ----------
                    string sameSeriesPath = Path.Combine(trimmedPath, "SameSeries");

                    string senderFile = Path.Combine(sameSeriesPath, "DataSender.txt");
                    string receiverFile = Path.Combine(sameSeriesPath, "DataReceiver.txt");
                    string userMapFile = Path.Combine(sameSeriesPath, "UserMapping.txt");

                    // ---------- CREATE FOLDER + FILES ----------
                    try
                    {
                        if (!Directory.Exists(sameSeriesPath))
                        {
                            Directory.CreateDirectory(sameSeriesPath);
                            Log("Service", $"Created SameSeries folder in {trimmedPath}");
                        }

                        // Each missing file is created empty; an existing file keeps its contents.
                        // An exception here skips only this root.
                        EnsureFile(senderFile);
                        EnsureFile(receiverFile);
                        EnsureFile(userMapFile);
                    }
                    catch (Exception ex)
                    {
                        Log("ERROR",
                            $"Failed creating SameSeries structure for {trimmedPath}: {ex.Message}");
                        continue;
                    }

                    // ---------- CREATE CONTEXT ----------
                    var context = new DataPathContext
                    {
                        CompanyRootPath = trimmedPath,
                        SameSeriesPath = sameSeriesPath,
                        SenderFile = senderFile,
                        ReceiverFile = receiverFile,
                        UserMappingFile = userMapFile
                    };

                    // Registered before its watchers start and its users connect. If either step
                    // throws, the catch below leaves the entry in place, so a later reload skips
                    // this root as a duplicate.
                    _dataPaths[trimmedPath] = context;

                    SetupWatchersForDataPath(context);
                    // Connects every user in this root's mapping file now; after that, the
                    // UserMapping watcher repeats this whenever that file changes.
                    ConnectAllXmppUsers(context);
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Access and IO failures on a shared path mark it for removal from
                    // SharedFolderPath.txt. Any other exception is only logged, and the line stays
                    // in the file.
                    Log("ERROR", $"Access denied for path {trimmedPath}: {ex.Message}");

                    if (isSharedFile)
                        invalidRemotePaths.Add(trimmedPath);
                }
                catch (IOException ex)
                {
                    Log("ERROR", $"IO error for path {trimmedPath}: {ex.Message}");

                    if (isSharedFile)
                        invalidRemotePaths.Add(trimmedPath);
                }
                catch (Exception ex)
                {
                    Log("ERROR", $"Unexpected error for path {trimmedPath}: {ex}");
                }
            }

            // ----------------------------
            // Remove INVALID / EXTRA shared paths
            // ----------------------------
            if (isSharedFile)
            {
                // Unreachable shared paths are removed in both modes; extra reachable ones are
                // collected only in offline mode.
                var pathsToRemove = new List<string>(invalidRemotePaths);

                if (!busyOnlineMode)
                    pathsToRemove.AddRange(extraAllowedRemotePaths);

                // Rewriting the file can raise the shared-path watcher's Changed event. The reload
                // that follows finds the remaining roots already loaded and skips them as
                // duplicates.
                if (pathsToRemove.Count > 0)
                    TryRemovePathsFromFile(pathFile, pathsToRemove);
            }
        }


        /// <summary>
        /// Rewrites the path file without any line whose trimmed text matches a path to remove,
        /// ignoring case, so every repeat of a bad path goes at once. Example: lines "D:\X", " d:\x
        /// " and "E:\Y" with D:\X to remove leave only "E:\Y" and log "Removed 2". The file is
        /// re-read first, so lines added since the caller read it survive unless they match.
        /// Nothing is written when no line matches.
        /// </summary>
        private void TryRemovePathsFromFile(string pathFile, List<string> pathsToRemove)
        {
            try
            {
                var lines = File.ReadAllLines(pathFile);

                var toRemove = new HashSet<string>(
                    pathsToRemove.Select(p => p.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                var keptLines = lines.Where(line =>
                        !toRemove.Contains(line.Trim()))
                    .ToArray();

                if (keptLines.Length < lines.Length)
                {
                    File.WriteAllLines(pathFile, keptLines);
                    Log("SERVICE",
                        $"Removed {lines.Length - keptLines.Length} path(s) from {Path.GetFileName(pathFile)}.");
                }
            }
            catch (Exception ex)
            {
                Log("ERROR", $"Failed to update {Path.GetFileName(pathFile)}: {ex.Message}");
            }
        }


        /// <summary>
        /// Creates an empty file when none exists and leaves an existing file untouched, even a
        /// non-empty one. Exceptions reach the caller, which then skips the root.
        /// </summary>
        private void EnsureFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                File.WriteAllText(filePath, string.Empty);
                Log("Service", $"Created {Path.GetFileName(filePath)}");
            }
        }

        private void TryClearSharedFolderFile(string baseDir)
        {
            try
            {
                string sharedFile = Path.Combine(baseDir, "SharedFolderPath.txt");

                // Empty the file
                File.WriteAllText(sharedFile, string.Empty);

                Log("SERVICE", "SharedFolderPath.txt cleared due to access failure.");
            }
            catch (Exception ex)
            {
                Log("ERROR", $"Failed clearing SharedFolderPath.txt: {ex.Message}");
            }
        }

        /// <summary>
        /// Treats a directory as usable when its top-level file names can be listed. Any exception,
        /// including a missing directory, a denied share or an unreachable network path, gives
        /// false. Callers check this before their work, so a root that has dropped away is skipped
        /// instead of throwing.
        /// </summary>
        private bool HasDirectoryAccess(string path)
        {
            try
            {
                // just try to enumerate files quickly (non-recursive) 
                Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loads both path files under the _dataPaths lock, Datapath.txt first. Startup and both
        /// master watchers call this, and a change to either file re-reads both, relying on the
        /// duplicate check to skip roots already loaded.
        /// </summary>
        private void LoadAllDataPaths()
        {
            // Both path files' watchers reload, so reloads take turns with _dataPaths
            lock (_dataPaths)
            {
                LoadPathsFromFile("Datapath.txt");
                LoadPathsFromFile("SharedFolderPath.txt");
            }
        }

        /// <summary>
        /// Watches the two path files in the executable's directory for writes and size changes.
        /// Each handler moves its work to the thread pool and drops an event that arrives within
        /// one second of the last accepted event for the same file, because one save can raise
        /// several Changed events. Example: events at 0 ms, 300 ms and 1200 ms start reloads at 0
        /// ms and 1200 ms.
        /// </summary>
        private void SetupMasterPathWatchers()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // Datapath.txt watcher
            _datapathWatcher = new FileSystemWatcher(baseDir)
            {
                Filter = "Datapath.txt",
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size
            };
            _datapathWatcher.Changed += (s, e) =>
                Task.Run(() =>
                {
                    lock (_reloadLock)
                    {
                        if ((DateTime.Now - _lastDatapathReload).TotalMilliseconds < 1000)
                            return;

                        _lastDatapathReload = DateTime.Now;
                    }

                    Log("Service", "Datapath.txt changed. Reloading paths...");
                    LoadAllDataPaths();
                });
            _datapathWatcher.EnableRaisingEvents = true;

            // SharedFolderPath.txt watcher
            _sharedPathWatcher = new FileSystemWatcher(baseDir)
            {
                Filter = "SharedFolderPath.txt",
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size
            };
            _sharedPathWatcher.Changed += (s, e) =>
                Task.Run(() =>
                {
                    lock (_reloadLock)
                    {
                        if ((DateTime.Now - _lastSharedPathReload).TotalMilliseconds < 1000)
                            return;

                        _lastSharedPathReload = DateTime.Now;
                    }

                    Log("Service", "SharedFolderPath.txt changed. Reloading paths...");
                    LoadAllDataPaths();
                });
            _sharedPathWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Tears down in dependency order. Master watchers go first so no reload starts during
        /// shutdown, then each root's watchers. Ping timers go next so none fires against a client
        /// being closed, and the clients go last; a failing Close or Dispose is ignored so the
        /// other clients are still closed.
        /// </summary>
        protected override void OnStop()
        {
            _datapathWatcher?.Dispose();
            _sharedPathWatcher?.Dispose();

            foreach (var ctx in _dataPaths.Values)
            {
                ctx.SenderWatcher?.Dispose();
                ctx.UserWatcher?.Dispose();
                ctx.ReceiverWatcher?.Dispose();
            }

            lock (pingTimers)
            {
                foreach (var timer in pingTimers.Values)
                    timer.Dispose();
                pingTimers.Clear();
            }

            lock (connectedClients)
            {
                foreach (var client in connectedClients.Values)
                {
                    try { client.Close(); client.Dispose(); } catch { }
                }
                connectedClients.Clear();
            }

            Log("Service", "Service stopped.");
        }

        /// <summary>
        /// Turns off events before disposing, so no new handler call starts from this watcher. A
        /// null watcher is skipped and any exception is swallowed, so setup can go on with the
        /// other files.
        /// </summary>
        private void DisposeWatcher(FileSystemWatcher watcher)
        {
            try
            {
                if (watcher != null)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
            }
            catch
            {
                // ignore
            }
        }
        /// <summary>
        /// Starts three watchers on a root's SameSeries folder, each in its own try block, so one
        /// failure leaves the others running. Sender and receiver events are ignored while the file
        /// is empty, limited to one per 500 ms under the context's lock, and handed to the thread
        /// pool after 200 ms. Mapping changes reconnect users after a one-second debounce. Any
        /// earlier watchers on the context are disposed first, so calling this again replaces them
        /// rather than adding more.
        /// </summary>
        private void SetupWatchersForDataPath(DataPathContext ctx)
        {
            if (!HasDirectoryAccess(ctx.CompanyRootPath))
            {
                Log("ERROR", $"Cannot setup watchers, no access to {ctx.CompanyRootPath}");
                return;
            }

            // ---- Dispose existing watchers
            DisposeWatcher(ctx.SenderWatcher);
            ctx.SenderWatcher = null;
            DisposeWatcher(ctx.UserWatcher);
            ctx.UserWatcher = null;
            DisposeWatcher(ctx.ReceiverWatcher);
            ctx.ReceiverWatcher = null;
            // ---- DataSender.txt watcher (WATCH DIRECTORY)
            try
            {
                string dir = Path.GetDirectoryName(ctx.SenderFile);

                if (!Directory.Exists(dir))
                    throw new DirectoryNotFoundException(dir);

                ctx.SenderWatcher = new FileSystemWatcher(dir)
                {
                    Filter = Path.GetFileName(ctx.SenderFile),
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                    IncludeSubdirectories = false
                };

                FileSystemEventHandler handler = (s, e) =>
                {
                    try
                    {
                        // Moving the file away and recreating it empty also raises events; this
                        // length check drops them, and a missing file returns quietly.
                        if (new FileInfo(ctx.SenderFile).Length == 0)
                            return;
                    }
                    catch
                    {
                        return;
                    }
                    lock (ctx.WatcherLock)
                    {
                        // Example: events at 0 ms and 400 ms start one pass, and an event at 600
                        // ms starts another. That second pass exits at once if the first is still
                        // running, because of the guard in ProcessVoucherFile.
                        if ((DateTime.Now - ctx.LastSenderEvent).TotalMilliseconds < 500)
                            return;

                        ctx.LastSenderEvent = DateTime.Now;
                    }
                    // The 200 ms pause gives the writer time to finish before the file is moved
                    // aside.
                    Task.Run(async () =>
                    {
                        // Small stabilization delay
                        await Task.Delay(200);

                        try
                        {
                            ProcessVoucherFile(ctx);
                        }
                        catch (Exception ex)
                        {
                            Log("ERROR",
                                $"Unhandled exception in SenderWatcher [{ctx.CompanyRootPath}]: {ex}");
                        }
                    });
                };


                // Created is handled as well as Changed, because the file is moved away and
                // recreated on every pass and a producer may be the one that recreates it.
                ctx.SenderWatcher.Changed += handler;
                ctx.SenderWatcher.Created += handler;
                ctx.SenderWatcher.EnableRaisingEvents = true;

                Log("Service", $"Sender watcher started for {ctx.CompanyRootPath}");
            }
            catch (Exception ex)
            {
                Log("ERROR",
                    $"Failed to start SenderWatcher for {ctx.CompanyRootPath}: {ex.Message}");
            }

            // ---- UserMapping.txt watcher (WATCH DIRECTORY)
            try
            {
                string dir = Path.GetDirectoryName(ctx.UserMappingFile);

                if (!Directory.Exists(dir))
                    throw new DirectoryNotFoundException(dir);

                ctx.UserWatcher = new FileSystemWatcher(dir)
                {
                    Filter = Path.GetFileName(ctx.UserMappingFile),
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                    IncludeSubdirectories = false
                };

                ctx.UserWatcher.Changed += (s, e) =>
                {
                    // Only the Changed event is wired here; a change within one second of the last
                    // accepted one is ignored.
                    if ((DateTime.Now - ctx.LastUserEvent).TotalMilliseconds < 1000)
                        return;

                    ctx.LastUserEvent = DateTime.Now;

                    Task.Run(() =>
                    {
                        try
                        {
                            // Re-reads the whole mapping file. User details are refreshed for
                            // every line, but only users that have no client yet get connected.
                            ConnectAllXmppUsers(ctx);
                        }
                        catch (Exception ex)
                        {
                            Log("ERROR",
                                $"Unhandled exception in UserWatcher [{ctx.CompanyRootPath}]: {ex}");
                        }
                    });
                };

                ctx.UserWatcher.EnableRaisingEvents = true;

                Log("Service", $"UserMapping watcher started for {ctx.CompanyRootPath}");
            }
            catch (Exception ex)
            {
                Log("ERROR",
                    $"Failed to start UserWatcher for {ctx.CompanyRootPath}: {ex.Message}");
            }

            // ---- DataReceiver.txt watcher
            try
            {
                string dir = Path.GetDirectoryName(ctx.ReceiverFile);

                if (!Directory.Exists(dir))
                    throw new DirectoryNotFoundException(dir);

                // Unlike the sender watcher, this one also reports file-name and creation-time
                // changes, so a receiver file that is recreated or renamed into place is noticed.
                ctx.ReceiverWatcher = new FileSystemWatcher(dir)
                {
                    Filter = Path.GetFileName(ctx.ReceiverFile),
                    NotifyFilter = NotifyFilters.FileName
                                 | NotifyFilters.Size
                                 | NotifyFilters.LastWrite
                                 | NotifyFilters.CreationTime,
                    IncludeSubdirectories = false
                };

                FileSystemEventHandler handler = (s, e) =>
                    {
                        try
                        {
                            if (new FileInfo(ctx.ReceiverFile).Length == 0)
                                return;
                        }
                        catch
                        {
                            return;
                        }
                        lock (ctx.WatcherLock)
                        {
                            if ((DateTime.Now - ctx.LastReceiverEvent).TotalMilliseconds < 500)
                                return;

                            ctx.LastReceiverEvent = DateTime.Now;

                        }
                        Task.Run(async () =>
                        {
                            // Small stabilization delay
                            await Task.Delay(200);

                            try
                            {
                                // Runs passes until the file is empty or held open by another
                                // process; the method's own guard makes overlapping triggers
                                // return at once.
                                await ProcessMobFileUntilEmptyAsync(ctx);
                            }
                            catch (Exception ex)
                            {
                                Log("ERROR",
                                    $"Unhandled exception in ReceiverWatcher [{ctx.CompanyRootPath}]: {ex}");
                            }
                        });
                    };

                ctx.ReceiverWatcher.Changed += handler;
                ctx.ReceiverWatcher.Created += handler;
                ctx.ReceiverWatcher.EnableRaisingEvents = true;

                Log("Service", $"Receiver watcher started for {ctx.CompanyRootPath}");
            }
            catch (Exception ex)
            {
                Log("ERROR",
                    $"Failed to start ReceiverWatcher for {ctx.CompanyRootPath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Drains the receiver file one entry per pass, pausing five seconds after each pass, until
        /// the file is empty or another process holds it open. Example: three entries that all
        /// succeed take three passes and three pauses before the empty check ends the loop. An
        /// entry that keeps failing is written back on each pass, so the loop keeps running while
        /// it fails.
        /// </summary>
        private async Task ProcessMobFileUntilEmptyAsync(DataPathContext ctx)
        {
            if (!HasDirectoryAccess(ctx.CompanyRootPath))
            {
                Log("ERROR", $"Lost access to shared path: {ctx.CompanyRootPath}");
                return;
            }

            // Re-entrancy guard
            if (Interlocked.Exchange(ref ctx.IsReceiverProcessing, 1) == 1)
                return;   // already processing

            // The flag is reset in finally, so an exception ends the loop without blocking later
            // triggers.
            try
            {
                while (true)
                {
                    // Check if file is still being written
                    if (!IsFileReady(ctx.ReceiverFile))
                    {
                        // File still in use → stop
                        break;
                    }

                    // Re-validate file still exists AND not empty AFTER file ready
                    var fileInfo = new FileInfo(ctx.ReceiverFile);
                    // A zero-length file ends the drain; a missing file has already made
                    // IsFileReady return false.
                    if (fileInfo.Length == 0)
                    {
                        // File became empty after check → done
                        break;
                    }

                    ProcessMobVchFile(ctx);

                    await Task.Delay(5000);
                }

            }
            catch (Exception ex)
            {
                Log("Error", "Error in ProcessMobFileUntilEmptyAsync: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref ctx.IsReceiverProcessing, 0);
            }
        }



        /// <summary>
        /// Moves DataSender.txt to a unique temp name beside it, so producers can keep appending to
        /// a fresh empty file. It then sends each valid line through the sending user's XMPP client
        /// to a fixed account on the configured host. Lines that fail to send are appended back to
        /// DataSender.txt, or stay in the temp file if that file remains locked. Example: with
        /// lines "sale|user1|x" and "bad", the first is sent as user1 and the second, lacking three
        /// fields, is dropped with a log entry.
        /// </summary>
        private void ProcessVoucherFile(DataPathContext ctx)
        {
            // prevent re-entrancy
            if (Interlocked.Exchange(ref ctx.IsSenderProcessing, 1) == 1)
                return;

            try
            {
                try
                {
                    if (!HasDirectoryAccess(ctx.CompanyRootPath))
                        return; // IMPORTANT: do NOT log

                    try
                    {
                        if (new FileInfo(ctx.SenderFile).Length == 0)
                            return;
                    }
                    catch
                    {
                        return; // file disappeared
                    }

                    // The GUID suffix keeps temp names unique, so a temp file kept by an earlier
                    // pass is never overwritten.
                    string tempFile = ctx.SenderFile + Guid.NewGuid().ToString() + ".tmp";

                    bool moved = false;
                    // Up to ten attempts 500 ms apart, about five seconds in all, while another
                    // process holds the file.
                    int retries = 10;

                    while (!moved && retries > 0)
                    {
                        try
                        {
                            File.Move(ctx.SenderFile, tempFile);
                            moved = true;

                            // try to recreate DataSender.txt immediately
                            try
                            {
                                // CreateNew fails instead of truncating when a producer has
                                // already made a new file, so none of the producer's lines are
                                // lost.
                                using (new FileStream(
                                    ctx.SenderFile,
                                    FileMode.CreateNew,
                                    FileAccess.Write,
                                    FileShare.ReadWrite))
                                {
                                    // creates empty file so ERP / other writers can continue
                                }
                            }
                            catch (IOException)
                            {
                                // ERP or another process already recreated the file
                            }
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(500);
                            retries--;
                        }
                    }

                    if (!moved)
                    {
                        Log("WARN", $"Could not move {ctx.SenderFile} due to ERP lock. Will try next time.");
                        return;
                    }

                    var entries = new List<string>();
                    // Lines are trimmed and blank ones dropped, so a failed entry is written back
                    // in its trimmed form.
                    foreach (var line in File.ReadAllLines(tempFile))
                        if (!string.IsNullOrWhiteSpace(line))
                            entries.Add(line.Trim());

                    var failedEntries = new List<string>();

                    foreach (var entry in entries)
                    {
                        string[] data = entry.Split('|');
                        if (data.Length < 3)
                        {
                            Log("ERROR", "Removed invalid line format: " + entry);
                            continue;
                        }

                        // The user is lower-cased to match the client keys, which
                        // ConnectAllXmppUsers stores in lower case; the voucher type is used only
                        // in the log.
                        string vtype = data[0].Trim().ToLower();
                        string user = data[1].Trim().ToLower();
                        string errMsg = string.Empty;

                        // The message body is the whole trimmed line, not just its fields.
                        if (SendMessage(user, "mapp-user@" + xmppHost, entry, ref errMsg))
                        {
                            Log("Service", $"Sent {vtype} from {user} -> MA");
                        }
                        else
                        {
                            Log("ERROR", $"Failed to send {user}: {errMsg}");
                            failedEntries.Add(entry);
                        }
                    }

                    // The append lands after anything producers wrote since the move. The write
                    // can raise the sender watcher's Changed event, which schedules another pass
                    // over the failed lines.
                    if (failedEntries.Count > 0)
                    {
                        int retriesOpen = 10;
                        bool opened = false;
                        while (!opened && retriesOpen > 0)
                        {
                            try
                            {
                                using (var fs = new FileStream(ctx.SenderFile, FileMode.Append, FileAccess.Write, FileShare.None))
                                using (var sw = new StreamWriter(fs))
                                {
                                    foreach (var f in failedEntries)
                                    {
                                        sw.WriteLine(f);
                                    }
                                }
                                opened = true;
                            }
                            catch (IOException)
                            {
                                Thread.Sleep(500);
                                retriesOpen--;
                            }
                        }

                        if (!opened)
                        {
                            // The temp file is overwritten with only the failed entries and kept,
                            // because the successful ones are already sent; the return skips the
                            // delete below.
                            File.WriteAllLines(tempFile, failedEntries);
                            Log("WARN", $"Could not write failed entries back to {ctx.SenderFile}; they are kept in {tempFile}");
                            return;
                        }
                    }

                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch
                    {
                        // ERP / other process may already have removed it — not an error
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log("ERROR", $"Access denied in ProcessVoucherFile ({ctx.CompanyRootPath}): {ex.Message}");
                }
                catch (Exception ex)
                {
                    Log("ERROR", $"Unexpected error in ProcessVoucherFile: {ex}");
                }
            }
            finally
            {
                Interlocked.Exchange(ref ctx.IsSenderProcessing, 0);
            }
        }

        /// <summary>
        /// Takes the receiver file's queue by the same move-aside method as the sender side, but
        /// handles only the first non-blank entry per call and writes the rest back. An entry is
        /// "user,message" split at the first comma, so commas inside the message survive:
        /// "user1,a,b" gives user "user1" and message "a,b". A line without a comma is dropped with
        /// a log entry.
        /// </summary>
        private void ProcessMobVchFile(DataPathContext ctx)
        {
            // Re-entrancy is guarded by the caller (ProcessMobFileUntilEmptyAsync)
            string tempFile = null;

            try
            {
                try
                {
                    if (!HasDirectoryAccess(ctx.CompanyRootPath))
                        return;

                    try
                    {
                        if (!File.Exists(ctx.ReceiverFile) || new FileInfo(ctx.ReceiverFile).Length == 0)
                            return;
                    }
                    catch
                    {
                        return;
                    }

                    // tempFile stays set so the finally block deletes it; it is cleared only when
                    // its contents must be kept.
                    tempFile = ctx.ReceiverFile + Guid.NewGuid() + ".tmp";
                    bool moved = false;
                    // Ten attempts 200 ms apart, about two seconds in all.
                    int retries = 10;

                    while (!moved && retries > 0)
                    {
                        try
                        {
                            File.Move(ctx.ReceiverFile, tempFile);
                            moved = true;

                            // Recreate empty file immediately
                            try
                            {
                                using (new FileStream(
                                    ctx.ReceiverFile,
                                    FileMode.CreateNew,
                                    FileAccess.Write,
                                    FileShare.ReadWrite))
                                {
                                    // Empty file, no content
                                }
                            }
                            catch (IOException)
                            {
                                // Already recreated by producer/ERP
                            }
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(200);
                            retries--;
                        }
                    }

                    if (!moved)
                    {
                        Log("WARN", "Could not move ReceiverFile due to lock.");
                        return;
                    }

                    // ----------- Skip Logic -----------
                    var entries = File.ReadAllLines(tempFile)
                                      .Where(l => !string.IsNullOrWhiteSpace(l))
                                      .ToList();

                    // A temp file that holds only blank lines yields no entries, and the finally
                    // block still deletes it.
                    if (entries.Count == 0)
                        return;

                    // Only the first entry is trimmed; the rest are written back as read, minus
                    // blank lines.
                    string firstEntry = entries[0].Trim();

                    var remaining = entries.Skip(1).ToList();


                    // ----------- PROCESS FIRST ENTRY ------------
                    string[] data = firstEntry.Split(new[] { ',' }, 2);
                    if (data.Length < 2)
                    {
                        Log("ERROR", "Invalid line format removed: " + firstEntry);
                    }
                    else
                    {
                        string xmppUser = data[0].Trim();
                        string message = data[1].Trim();

                        bool processed = ProcessQueuedMessage(xmppUser, message);

                        if (!processed)
                        {
                            Log("INFO", "Processing failed for " + xmppUser + ", will retry later.");
                            // The entry goes back at the head of the lines written back, but those
                            // are appended after anything producers added since the move, so a
                            // retried entry can end up behind newer ones.
                            remaining.Insert(0, firstEntry); // retry first entry
                        }
                        else
                        {
                            Log("Service", "Successfully saved VchNo for: " + xmppUser);
                        }
                    }

                    // Write unprocessed lines back to DataReceiver
                    if (remaining.Count > 0)
                    {
                        // Up to five append attempts 100 ms apart; the post-decrement test allows
                        // the body to run at most five times.
                        int openRetry = 5;
                        bool written = false;

                        while (openRetry-- > 0)
                        {
                            try
                            {
                                using (var fs = new FileStream(
                                    ctx.ReceiverFile,
                                    FileMode.Append,
                                    FileAccess.Write,
                                    FileShare.None))
                                using (var sw = new StreamWriter(fs))
                                {
                                    foreach (var r in remaining)
                                        sw.WriteLine(r);
                                }

                                written = true;
                                break; // success
                            }
                            catch (IOException)
                            {
                                Thread.Sleep(100); // wait and retry
                            }
                        }

                        if (!written)
                        {
                            // Keeps the unwritten lines in the temp file, and clearing tempFile
                            // stops the finally block from deleting it.
                            File.WriteAllLines(tempFile, remaining);
                            Log("WARN", $"Could not write unprocessed lines back to {ctx.ReceiverFile}; they are kept in {tempFile}");
                            tempFile = null; // not deleted below
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("ERROR", $"Error in ProcessMobVchFile: {ex}");
                }
            }
            finally
            {
                // Delete temp file if it exists
                if (tempFile != null && File.Exists(tempFile))
                {
                    try { File.Delete(tempFile); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Drops a file's first line by writing the remaining lines to a system temp file and
        /// swapping it in with File.Replace; a file of one line or none is just emptied. Example:
        /// lines a, b, c become b, c. Failures are logged, and the finally block deletes the temp
        /// file only when the swap did not consume it.
        /// </summary>
        private void RemoveFirstLineAtomic(string filePath)
        {
            string tempFile = null;

            try
            {
                var lines = File.ReadAllLines(filePath);
                if (lines.Length <= 1)
                {
                    File.WriteAllText(filePath, string.Empty);
                    return;
                }

                tempFile = Path.GetTempFileName();

                File.WriteAllLines(tempFile, lines.Skip(1));
                File.Replace(tempFile, filePath, null);
            }
            catch (Exception ex)
            {
                Log("ERROR", "Failed to remove first line from ReceiverFile: " + ex.Message);
            }
            finally
            {
                // Delete temp only if it still exists (i.e., Replace failed)
                if (tempFile != null && File.Exists(tempFile))
                {
                    try { File.Delete(tempFile); }
                    catch { /* ignore */ }
                }
            }
        }


        /// <summary>
        /// Returns true only when the file can be opened for reading with no sharing, which means
        /// no other handle is open on it at that moment. A missing or locked file gives false. The
        /// stream is closed at once, so the check keeps no lock.
        /// </summary>
        private bool IsFileReady(string path)
        {
            try
            {
                using (FileStream stream =
                       new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a message as the given user's connected client. When that client has dropped, it
        /// is disposed and rebuilt with its stored password through ConnectXmppUser, and the new
        /// client is taken from the dictionary. A failed reconnect or any exception returns false
        /// with errMsg set, so the caller can re-queue the entry.
        /// </summary>
        public bool SendMessage(string fromUser, string toJid, string msg, ref string errMsg)
        {
            errMsg = string.Empty;
            XmppClient sender = null;

            try
            {
                if (string.IsNullOrWhiteSpace(fromUser))
                {
                    errMsg = "fromUser is empty.";
                    return false;
                }

                // The lock covers only the lookup; the send happens outside it, so other threads
                // are not held up while a message goes out.
                lock (connectedClients)
                {
                    if (!connectedClients.TryGetValue(fromUser, out sender))
                    {
                        errMsg = "XMPP user not connected: " + fromUser;
                        return false;
                    }
                }

                if (sender == null)
                {
                    errMsg = "XMPP client is null for user: " + fromUser;
                    return false;
                }

                if (!sender.Connected)
                {
                    string password = sender.Password; // keep password for reconnect
                    Log("INFO", "XMPP user " + fromUser + " disconnected. Reconnecting...");

                    sender.Dispose();
                    // On success this replaces the dictionary entry with a new client. On failure
                    // the old entry stays until the scheduled reconnect removes it, so this call
                    // returns false.
                    ConnectXmppUser(fromUser, password);

                    lock (connectedClients)
                    {
                        if (!connectedClients.TryGetValue(fromUser, out sender) || sender == null)
                        {
                            errMsg = "Reconnect failed for user: " + fromUser;
                            return false;
                        }
                    }

                    if (!sender.Connected)
                    {
                        errMsg = "XMPP client still disconnected after reconnect: " + fromUser;
                        return false;
                    }
                }

                sender.SendMessage(toJid, msg);
                return true;
            }
            catch (ObjectDisposedException ex)
            {
                errMsg = "XMPP client disposed for " + fromUser;
                Log("ERROR", "SendMessage disposed error (" + fromUser + "): " + ex.Message);
                return false;
            }
            catch (InvalidOperationException ex)
            {
                errMsg = "Invalid XMPP client state for " + fromUser;
                Log("ERROR", "SendMessage invalid state (" + fromUser + "): " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                errMsg = "Unexpected error sending message for " + fromUser;
                Log("ERROR", $"SendMessage unexpected error ({fromUser}): {ex}");
                return false;
            }
        }

        /// <summary>
        /// Parses each mapping line into user details linked to this root and connects users that
        /// have no client yet. A line needs at least nine fields split by
        /// GlobalConst.FLD_SEPARATOR, ending with BusyPath and, for DB_JET, the data path. DB_MSSQL
        /// needs eleven fields, with server, login and password in the last three. Shorter lines
        /// are skipped silently, and an MSSQL line with nine or ten fields is stored without server
        /// details.
        /// </summary>
        private void ConnectAllXmppUsers(DataPathContext ctx)
        {
            try
            {
                if (!File.Exists(ctx.UserMappingFile))
                    return;

                // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on
                // later .NET; a byte order mark in the file still takes precedence.
                var lines = File.ReadAllLines(ctx.UserMappingFile, System.Text.Encoding.Default);
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    var parts = line.Split(new[] { GlobalConst.FLD_SEPARATOR }, StringSplitOptions.None);
                    if (parts.Length < 9)
                    {
                        continue;
                    }

                    // Text2Int turns non-numeric year or provider text into 0, and the user name
                    // is lower-cased so it matches the keys used by senders and incoming messages.
                    var info = new GlobalConst.XmppUserInfo
                    {
                        CompCode = parts[0].Trim(),
                        CompName = parts[1].Trim(),
                        FinYear = Text2Int(parts[2].Trim()),
                        BDEPID = parts[3].Trim(),
                        XMPPUser = parts[4].Trim().ToLower(),
                        XMPPPwd = parts[5].Trim(),
                        Provider = Text2Int(parts[6].Trim()),
                        BusyPath = parts[7].Trim(),
                        DataPathRoot = ctx.CompanyRootPath   // LINK DBs TO THIS PATH
                    };

                    if (info.Provider == GlobalConst.DB_JET)
                    {
                        info.DataPath = parts[8].Trim();
                    }
                    else if (info.Provider == GlobalConst.DB_MSSQL && parts.Length >= 11)
                    {
                        info.ServerName = parts[8].Trim();
                        info.UserName = parts[9].Trim();
                        info.DbPassword = parts[10].Trim();
                    }

                    // Details are refreshed on every read, even for users already connected, so
                    // edited database settings apply to the next message. A changed password,
                    // though, is used only at the next connect.
                    lock (xmppUserInfoMap)
                        xmppUserInfoMap[info.XMPPUser] = info;

                    // The check and the connect are separate steps, so the lock is not held during
                    // the network connect.
                    bool known;
                    lock (connectedClients)
                        known = connectedClients.ContainsKey(info.XMPPUser);
                    if (!known)
                    {
                        ConnectXmppUser(info.XMPPUser, info.XMPPPwd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Error", "Error in ConnectAllXmppUsers: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a TLS client for the user against the configured host and port, connects
        /// synchronously, attaches the message handler, stores the client and starts its ping
        /// timer. A failure disposes the partly built client and schedules a retry after five
        /// seconds through ScheduleReconnect, so an unreachable server keeps being retried until it
        /// answers.
        /// </summary>
        private void ConnectXmppUser(string xmppUser, string password)
        {
            XmppClient client = null;
            try
            {
                // Asks the API again when the host was never loaded, so a service that started
                // while the API was down can still connect later.
                if (string.IsNullOrEmpty(xmppHost))
                {
                    LoadXMPPConfigFromAPI();
                }
                client = new XmppClient(
               hostname: xmppHost,         // Server IP / Hostname
               username: xmppUser,         // XMPP Username
               password: password,         // XMPP Password
               port: xmppPort,             // Openfire port
               tls: true
             );

                // Connect to XMPP server
                client.Connect();

                client.Message += (s, e) =>
                {
                    try
                    {
                        // Bodies of "." are this service's own pings; other non-blank messages are
                        // logged and handed to OnMessageReceived.
                        if (!string.IsNullOrWhiteSpace(e.Message.Body))
                        {
                            //No processing or logging for ping messages
                            if (e.Message.Body == ".")
                                return;

                            Log("Service", $"Message received by {xmppUser} from {e.Jid}: {e.Message.Body}");
                            OnMessageReceived(xmppUser, e.Message.Body);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Error", "Error handling message for " + xmppUser + ": " + ex.Message);
                    }
                };

                // Stored only after Connect succeeds, so the dictionary never gains a client whose
                // connect threw; an existing entry for the user is overwritten.
                lock (connectedClients)
                    connectedClients[xmppUser] = client;

                Log("Service", "Connected XMPP user: " + xmppUser);
                StartPingTimer(xmppUser, password, client);
            }
            catch (Exception ex)
            {
                client?.Dispose();
                Log("Error", "Failed to connect XMPP user " + xmppUser + ": " + ex.Message);
                ScheduleReconnect(xmppUser, password);
            }
        }

        /// <summary>
        /// Starting five seconds after connect and every five seconds after that, sends "." to the
        /// client's own JID while it is connected; the message handler ignores these pings. When
        /// the client reports disconnected or the send throws, ScheduleReconnect replaces the
        /// client.
        /// </summary>
        private void StartPingTimer(string xmppUser, string password, XmppClient client)
        {
            var timer = new System.Threading.Timer(_ =>
            {
                try
                {
                    if (client.Connected)
                    {
                        client.SendMessage(client.Jid, ".");
                    }
                    else
                    {
                        Log("Service", "XMPP user " + xmppUser + " disconnected. Reconnecting...");
                        ScheduleReconnect(xmppUser, password);
                    }
                }
                catch (Exception ex)
                {
                    Log("Error", "Error in ping timer for " + xmppUser + ": " + ex.Message);
                    ScheduleReconnect(xmppUser, password);
                }

            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

            lock (pingTimers)
            {
                // A timer left from an earlier connection pings the old client, so it goes
                if (pingTimers.TryGetValue(xmppUser, out var oldTimer))
                    oldTimer.Dispose();
                pingTimers[xmppUser] = timer;
            }
        }

        /// <summary>
        /// On the thread pool, closes and removes the user's client and ping timer, waits five
        /// seconds and connects again. Disposing the timer ends its ticks, so it stops calling here
        /// for the dead client; the new connection gets its own timer.
        /// </summary>
        private void ScheduleReconnect(string xmppUser, string password)
        {
            Task.Run(async () =>
            {
                try
                {
                    // REMOVE both client and timer so ping timer won't keep sending messages
                    lock (connectedClients)
                    {
                        if (connectedClients.ContainsKey(xmppUser))
                        {
                            try
                            {
                                connectedClients[xmppUser].Close();
                                connectedClients[xmppUser].Dispose();
                            }
                            catch { /* ignore */ }
                            connectedClients.Remove(xmppUser);
                        }
                    }

                    lock (pingTimers)
                    {
                        if (pingTimers.ContainsKey(xmppUser))
                        {
                            pingTimers[xmppUser].Dispose();
                            pingTimers.Remove(xmppUser);
                        }
                    }

                    // small backoff before reconnecting
                    await Task.Delay(5000);

                    ConnectXmppUser(xmppUser, password);  // this will create a fresh client and a new ping timer
                }
                catch (Exception ex)
                {
                    Log("Error", "Reconnect failed for " + xmppUser + ": " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Names the log file after the local date in yyyy-MM-dd form, so each day starts a new
        /// file that CleanupOldLogFiles can date from its name.
        /// </summary>
        private string GetDailyLogFilePath()
        {
            string dateStr = DateTime.Now.ToString("yyyy-MM-dd");
            string fileName = "ProducerErrorLog_" + dateStr + ".txt";
            return Path.Combine(logFolderPath, fileName);
        }

        /// <summary>
        /// Deletes log files whose name date is earlier than now minus 30 days. The parsed date is
        /// midnight while the cutoff keeps the current time, so on any given morning the file from
        /// 30 days back is deleted and the file from 29 days back stays. Names that do not parse
        /// are left alone, and every error is ignored.
        /// </summary>
        private void CleanupOldLogFiles()
        {
            try
            {
                if (!Directory.Exists(logFolderPath))
                    return;

                DateTime cutoffDate = DateTime.Now.AddDays(-30);
                string[] logFiles = Directory.GetFiles(logFolderPath, "ProducerErrorLog_*.txt");

                foreach (string filePath in logFiles)
                {
                    try
                    {
                        string fileName = Path.GetFileNameWithoutExtension(filePath);
                        string dateStr = fileName.Replace("ProducerErrorLog_", "");

                        if (DateTime.TryParseExact(dateStr, "yyyy-MM-dd", null,
                            System.Globalization.DateTimeStyles.None, out DateTime fileDate))
                        {
                            if (fileDate < cutoffDate)
                            {
                                File.Delete(filePath);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Appends one line "type|date|time|message" to today's file, with the date as yyyy-MM-dd
        /// and the time to the millisecond. Every exception is swallowed, so calls from catch
        /// blocks never throw.
        /// </summary>
        private void Log(string type, string message)
        {
            try
            {
                string dailyLogFilePath = GetDailyLogFilePath();
                string logLine = $"{type}|{DateTime.Now.ToString("yyyy-MM-dd")}|{DateTime.Now.ToString("HH:mm:ss.fff")}|{message}";
                logLine += Environment.NewLine;
                File.AppendAllText(dailyLogFilePath, logLine);
            }
            catch { }
        }

        /// <summary>
        /// Creates the late-bound COM object by ProgID and returns null instead of throwing; the
        /// caller releases it. ProcessQueuedMessage sets suppressLog, because its failed entries
        /// are retried on every pass.
        /// </summary>
        private dynamic CreateFI1(bool suppressLog = false)
        {
            try
            {
                return Interaction.CreateObject("Busy2L21.CFixedInterface1", "");
            }
            catch (Exception ex)
            {
                if (!suppressLog)
                    Log("Error", "Error creating FI1 object: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same pattern as CreateFI1, for the interface that opens and closes the company database.
        /// </summary>
        private dynamic CreateFI(bool suppressLog = false)
        {
            try
            {
                return Interaction.CreateObject("Busy2L21.CFixedInterface", "");
            }
            catch (Exception ex)
            {
                if (!suppressLog)
                    Log("Error", "Error creating FI object: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Uses int.TryParse defaults, so surrounding spaces and a leading sign are accepted: " 7"
        /// gives 7 and "-3" gives -3. Text such as "abc", an empty string or out-of-range text such
        /// as "99999999999" gives 0.
        /// </summary>
        public int Text2Int(string text)
        {
            if (int.TryParse(text, out var num))
                return num;
            return 0;
        }

        /// <summary>
        /// Handles a live message for a user: finds that user's company details, opens the database
        /// through the COM interface for the provider type and passes the message on. Any failure
        /// after the lookup, including failing to create the COM objects, queues the message as
        /// "user,message" in that root's receiver file. The receiver watcher later retries it
        /// through ProcessQueuedMessage; an unknown user or an unknown provider is only logged.
        /// </summary>
        private void OnMessageReceived(string fromXmppUser, string message)
        {
            if (string.IsNullOrWhiteSpace(fromXmppUser) || string.IsNullOrWhiteSpace(message))
                return;

            try
            {
                GlobalConst.XmppUserInfo compinfo;

                lock (xmppUserInfoMap)
                {
                    // The map keys are lower case, so the name given by the client is lower-cased
                    // before the lookup.
                    if (!xmppUserInfoMap.TryGetValue(fromXmppUser.ToLower(), out compinfo))
                    {
                        Log("ERROR", "No DB info found for user " + fromXmppUser);
                        return;
                    }
                }
                Log("Service", $"Opening DB for {compinfo.CompName}, Year {compinfo.FinYear}");

                dynamic objFI = null;
                dynamic objFI1 = null;

                try
                {
                    objFI = CreateFI();
                    objFI1 = CreateFI1();

                    if (objFI == null || objFI1 == null)
                    {
                        Log("ERROR", "Failed to create FI or FI1 object.");
                        SafeAppendToReceiverFile(compinfo, fromXmppUser, message);
                        return;
                    }

                    if (compinfo.Provider == GlobalConst.DB_JET)
                    {
                        objFI.openDB(compinfo.BusyPath, compinfo.DataPath, compinfo.CompCode, compinfo.FinYear);
                    }
                    else if (compinfo.Provider == GlobalConst.DB_MSSQL)
                    {
                        objFI.OpenCSDBForYear(
                            compinfo.BusyPath,
                            compinfo.ServerName,
                            compinfo.UserName,
                            compinfo.DbPassword,
                            compinfo.CompCode,
                            compinfo.FinYear
                        );
                    }
                    else
                    {
                        Log("ERROR", $"Unknown provider type: {compinfo.Provider}");
                        return;
                    }

                    // The queued path makes this same call with the same argument of 1.
                    objFI1.RecieveMsgFromXMPPUser(message, 1);
                }
                catch (COMException ex)
                {
                    Log("ERROR", "COM error for " + fromXmppUser + ": " + ex.Message);
                    SafeAppendToReceiverFile(compinfo, fromXmppUser, message);
                }
                catch (AccessViolationException ex)
                {
                    Log("CRITICAL", "Access violation for " + fromXmppUser + ": " + ex.Message);
                    SafeAppendToReceiverFile(compinfo, fromXmppUser, message);
                }
                catch (Exception ex)
                {
                    Log("ERROR", "DB processing error for " + fromXmppUser + ": " + ex.Message);
                    SafeAppendToReceiverFile(compinfo, fromXmppUser, message);
                }
                finally
                {
                    // Safe release of COM objects
                    try
                    {
                        // CloseDB runs before the final release, and each object is released in
                        // its own try block, so a failure on the first still frees the second.
                        if (objFI != null)
                        {
                            objFI.CloseDB();
                            Marshal.FinalReleaseComObject(objFI);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("ERROR", "Error closing FI: " + ex.Message);
                    }

                    try
                    {
                        if (objFI1 != null)
                        {
                            Marshal.FinalReleaseComObject(objFI1);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("ERROR", "Error releasing FI1: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("ERROR", $"Unexpected error in OnMessageReceived ({fromXmppUser}): {ex}");
            }
        }

        /// <summary>
        /// Appends one "user,message" line to the receiver file of the root the user's mapping came
        /// from, creating the SameSeries folder if needed. The path is built from DataPathRoot the
        /// same way LoadPathsFromFile builds ReceiverFile, so the line lands where that root's
        /// receiver watcher looks. A locked file gets up to three attempts 50 ms apart.
        /// </summary>
        private void SafeAppendToReceiverFile(GlobalConst.XmppUserInfo compinfo, string fromXmppUser, string message)
        {
            try
            {
                if (!HasDirectoryAccess(compinfo.DataPathRoot))
                {
                    Log("ERROR", $"Cannot write ReceiverFile, no access to {compinfo.DataPathRoot}");
                    return;
                }

                string receiverFile = Path.Combine(
                    compinfo.DataPathRoot,
                    "SameSeries",
                    "DataReceiver.txt");

                Directory.CreateDirectory(Path.GetDirectoryName(receiverFile));

                var line = fromXmppUser + "," + message + Environment.NewLine;

                int retries = 3;
                while (retries-- > 0)
                {
                    try
                    {
                        // Other processes may read the file but not write to it while the line is
                        // appended.
                        using (var fs = new FileStream(receiverFile,
                            FileMode.Append,
                            FileAccess.Write,
                            FileShare.Read))
                        using (var sw = new StreamWriter(fs))
                        {
                            sw.Write(line);
                        }
                        break;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("ERROR", "Failed writing to ReceiverFile for " + fromXmppUser + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Replays a queued receiver entry with the same steps as OnMessageReceived, but reports
        /// the outcome instead of re-queuing. It returns true only after the message call returns,
        /// and false on an unknown user, missing COM objects, an unknown provider or any exception.
        /// A false result makes ProcessMobVchFile put the entry back.
        /// </summary>
        private bool ProcessQueuedMessage(string fromXmppUser, string message)
        {
            try
            {
                GlobalConst.XmppUserInfo compinfo;
                dynamic objFI = null, objFI1 = null;


                lock (xmppUserInfoMap)
                {
                    if (!xmppUserInfoMap.TryGetValue(fromXmppUser.ToLower(), out compinfo))
                    {
                        Log("Error", "No DB info found for user " + fromXmppUser);
                        return false;
                    }
                }

                try
                {
                    objFI = CreateFI(true);
                    objFI1 = CreateFI1(true);

                    if (objFI == null || objFI1 == null)
                    {
                        return false;
                    }

                    if (compinfo.Provider == GlobalConst.DB_JET)
                    {
                        objFI.openDB(compinfo.BusyPath, compinfo.DataPath, compinfo.CompCode, compinfo.FinYear);
                    }
                    else if (compinfo.Provider == GlobalConst.DB_MSSQL)
                    {
                        objFI.OpenCSDBForYear(
                            compinfo.BusyPath,
                            compinfo.ServerName,
                            compinfo.UserName,
                            compinfo.DbPassword,
                            compinfo.CompCode,
                            compinfo.FinYear
                        );
                    }
                    else
                    {
                        Log("Error", $"Unknown provider type: {compinfo.Provider}");
                        return false;
                    }

                    objFI1.RecieveMsgFromXMPPUser(message, 1);
                    return true;
                }
                catch (Exception ex)
                {
                    // compinfo is always set here, because the lookup above returns early when no
                    // details are found.
                    Log("Error", "Error processing message for user " + fromXmppUser + " (" + compinfo.DataPathRoot + "): " + ex.Message);
                    return false;
                }
                finally
                {
                    try
                    {
                        if (objFI != null)
                        {
                            objFI.CloseDB();
                            Marshal.FinalReleaseComObject(objFI);
                            objFI = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Error", "Error closing FI: " + ex.Message);
                    }

                    // Release FI1
                    try
                    {
                        if (objFI1 != null)
                        {
                            Marshal.FinalReleaseComObject(objFI1);
                            objFI1 = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Error", "Error releasing FI1: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Error", "Unexpected error in OnMessageReceived: " + ex.Message);
                return false;
            }
        }
    }
}
