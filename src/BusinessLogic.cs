/*
 * Lets the user edit remote assets locally. A local HTTPS server raises action requests, and each
 * request's file is downloaded into a per-session folder under the temp directory and opened in
 * its desktop application. A FileWatcher then reports every save, and a copy of the saved file is
 * handed to _client for upload. _runningRequests and _watchers are the shared state that links
 * these steps: they are matched by session GUID and file path, and by process id when the editor
 * exits. Upload, network and version events from _client are turned into notifications and
 * temp-file cleanup. Start must be called once after construction to bring the server up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Polly;
using SEA.App.Models;
using SEA.App.Properties;
using SEA.App.Services;
using SEA.LocalServer;
using SharpRaven.Data;

namespace SEA.App
{
    public class BusinessLogic
    {
        /// <summary>
        /// One entry per active edit session. Entries are added before download, removed when the
        /// download, the open or the editor fails or exits, and matched by SessionGuid.
        /// </summary>
        private readonly List<ActionRequest> _runningRequests;
        /// <summary>
        /// One watcher per opened local file. It is looked up by AssetId (the session GUID), by
        /// WatchedFile path, and by ProcessId when an editor process exits.
        /// </summary>
        private readonly List<FileWatcher> _watchers;
        private readonly LannoliaService _client;
        /// <summary>
        /// HResult values compared with server exceptions and with inner exceptions of failed
        /// transfers to pick a more specific message or exit code.
        /// </summary>
        private const int PortInUse = -2146232800;
        private const int ProxyIssue = -2146233079;
        /// <summary>
        /// Upper bound on polling rounds in GetCorrectProcessId. With the 10 ms delay per round,
        /// this waits at least about ten seconds before giving up.
        /// </summary>
        private const int SofficeAttempts = 1000;
        /// <summary>
        /// Read by IsInstalledUsingExe; only an explicit "msi" value marks an installer-based
        /// install.
        /// </summary>
        private const string InstalledUsingRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Lannolia\LannoliaEdit";
        private const string InstalledUsingValueName = "InstalledUsing";
        /// <summary>
        /// Root working folder. Each session gets a subfolder named by its SessionGuid, and
        /// FileChangedEvent relies on that name to map a changed file back to its request.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "SEAFiles");
        private readonly string _version;
        private readonly DataDogService _dataDogApiClient;
        private readonly NotificationService _notificationService;
        private readonly bool _installedUsingExe;

        /// <summary>
        /// The working folder must exist before _client is built with it, and all _client events
        /// are wired before any download or upload can happen. The NetworkMonitorService instance
        /// is not kept; it only receives the pause and resume callbacks.
        /// </summary>
        public BusinessLogic(NotificationService notificationService, DataDogService dataDogApiClient, string version)
        {
            _installedUsingExe = IsInstalledUsingExe();
            _notificationService = notificationService;
            _dataDogApiClient = dataDogApiClient;
            if (!Directory.Exists(_path))
            {
                Directory.CreateDirectory(_path);
            }

            _client = new LannoliaService(version, _path, _installedUsingExe);
            _client.FileUploaded += FileUploaded;
            _client.FileSkipped += FileSkipped;
            _client.FileUploadFailed += FileUploadFailed;
            _client.FileQueuedForUpload += FileQueuedForUpload;
            _client.ProgressBarChanged += ProgressBarChanged;
            _client.FileUploading += FileUploadStarted;
            _client.VersionMismatch += VersionMismatch;
            new NetworkMonitorService(NetworkConnected, NetworkDisconnected);
            _runningRequests = new List<ActionRequest>();
            _watchers = new List<FileWatcher>();
            _version = version;
        }

        /// <summary>
        /// The asset stays queued and its temp copy is kept, unlike the uploaded, skipped and
        /// failed handlers, which delete it.
        /// </summary>
        private void FileQueuedForUpload(object sender, LannoliaAsset asset)
        {
            _notificationService.HidePopup();
            _notificationService.Info("Offline mode \n" + asset.MetadataName + " will be uploaded to Lannolia when you regain internet access.", true);
        }
        
        /// <summary>
        /// Registry.GetValue returns the supplied default "exe" when the value is missing and null
        /// when the key is missing, so every case except an explicit "msi" counts as an exe
        /// install.
        /// </summary>
        private bool IsInstalledUsingExe()
        {
            //If the registry key does not exist, or if the value is exe
            // we don't have admin permissions to check the registry we assume it is the exe version
            var regValue= Registry.GetValue(InstalledUsingRegistryKey, InstalledUsingValueName, "exe");
            return regValue == null || regValue.ToString() != "msi";
        }

        /// <summary>
        /// Only exe installs get an in-app update. MSI installs just lose the popup and keep
        /// running.
        /// </summary>
        private void VersionMismatch(object sender, EventArgs e)
        {
            _notificationService.HidePopup();
            //If the user installed the app using the msi installer, they should use the installer silent mode instead
            if(!_installedUsingExe)
                return;
            
            // Nothing happens if the user declines the dialog.
            var updateRequired = _notificationService.ShowVersionMismatchDialog();
            if (updateRequired)
            {
                try
                {
                    _notificationService.InfoWithProgressBar("Downloading update.", false);
                    // The download is awaited synchronously through Result, so this handler blocks
                    // until the installer file is on disk or the download throws.
                    var filepath = _client.DownloadUpdate(Resources.UpdatesDownloadUrl).Result;
                    _notificationService.Info("Downloading update complete. Launching installer", false);
                    // The installer runs with "-s" and this process ends right after launching it.
                    // Any failure before that is reported, and the app keeps running on its
                    // current version.
                    Process.Start(filepath, "-s");
                    Environment.Exit(426);
                }
                catch(Exception exc)
                {
                    Helpers.SentryClient.Capture(new SentryEvent(exc));
                    _notificationService.Info("Failed to download latest version. Please try again.", false);
                }
            }
        }

        private void FileUploadStarted(object sender, LannoliaAsset asset)
        {
            _notificationService.InfoWithProgressBar("Saving " + asset.MetadataName + " to Lannolia", false);
        }

        private void ProgressBarChanged(object sender, int progress)
        {
            _notificationService.SetProgressBar(progress);
        }

        /// <summary>
        /// Item1 is the asset and Item2 the exception. The temp copy is deleted in both message
        /// branches, so a failed save is never retried from that copy.
        /// </summary>
        private void FileUploadFailed(object sender, Tuple<LannoliaAsset, Exception> tuple)
        {
            if(tuple.Item2.InnerException?.HResult == ProxyIssue)
                _notificationService.Error("The Lannolia app could not be reached, please check your proxy settings.");
            else
                _notificationService.Error("Upload failed for " + tuple.Item1.MetadataName);
            
            File.Delete(tuple.Item1.FilePath);
        }

        private void FileSkipped(object sender, LannoliaAsset asset)
        {
            File.Delete(asset.FilePath);
        }

        /// <summary>
        /// Only the temp upload copy is removed; the working file in the session folder stays open
        /// in the editor.
        /// </summary>
        private void FileUploaded(object sender, LannoliaAsset asset)
        {
            _notificationService.HidePopup();
            _notificationService.Info("Saved to Lannolia\n" + asset.MetadataName + " has been successfully saved.", true);
            File.Delete(asset.FilePath);
        }

        /// <summary>
        /// Reads the server's PFX from the application folder. A missing or unreadable file throws,
        /// which Start treats as fatal.
        /// </summary>
        private byte[] GetCertificate()
        {
            Helpers.SentryClient.AddTrail(new Breadcrumb("Getting certificate"));
            
            return File.ReadAllBytes(Path.Combine(Application.StartupPath, "certificate.pfx"));
        }

        /// <summary>
        /// Runs the startup sequence: a DNS check that only reports, then the local server and an
        /// update check. Failures while setting up the server end the process with exit code 1,
        /// while update-check errors are only reported and shown.
        /// </summary>
        public async void Start()
        {
            Helpers.SentryClient.AddTrail(new Breadcrumb("DNS check"));
            
            try
            {
                var hostEntry = Dns.GetHostEntry("local-edit.app.example");
                if (hostEntry.AddressList.Length > 0)
                    foreach (var ipAddress in hostEntry.AddressList)
                        if (!ipAddress.Equals(IPAddress.Parse("127.0.0.1")))
                        {
                            Helpers.SentryClient.Capture(new SentryEvent($"Dns poisoning detected {ipAddress}"));
                        }
            }
            catch (Exception exception)
            {
                Helpers.SentryClient.Capture(new SentryEvent(exception));
            }

            Helpers.SentryClient.AddTrail(new Breadcrumb("Certificate check"));
            
            try
            {
                var cert = GetCertificate();
                // The port is fixed at 17010. Errors raised later by the running server go to
                // Worker_ServerException.
                var worker = new KestrelServer(17010, new X509Certificate2(cert, "<certificate-password>"));
                // ActionAdded and AppVersion are static on KestrelServer, so these are set on the
                // type; ServerException belongs to this instance.
                KestrelServer.ActionAdded += Worker_ActionAdded;
                worker.ServerException += Worker_ServerException;
                KestrelServer.AppVersion = _version;
                
                Helpers.SentryClient.AddTrail(new Breadcrumb("Starting local server"));
                worker.Start();

                Helpers.SentryClient.AddTrail(new Breadcrumb("Version check"));
                
                try
                {
                    var isVersionUpToDate = await _client.CheckVersion(Resources.UpdatesDownloadUrl, _version);
                    // Unlike VersionMismatch, this path starts the installer without asking and
                    // without exiting the app. MSI installs skip it.
                    if (!isVersionUpToDate && _installedUsingExe)
                    {
                        _notificationService.InfoWithProgressBar("Downloading update.", false);
                        var filepath = await _client.DownloadUpdate(Resources.UpdatesDownloadUrl);
                        _notificationService.Info("Downloading update complete. Launching installer", false);
                        Process.Start(filepath, "-s");
                    }
                } catch (Exception exception)
                {
                    exception.Data.Add("Lannolia Edit message", "Failed to check for updates");
                    Helpers.SentryClient.Capture(new SentryEvent(exception));
                    _notificationService.Error("Failed to check for updates");
                }
            }
            catch (Exception exception)
            {
                exception.Data.Add("Lannolia Edit message", "Lannolia Edit Local Server Not Started");
                Helpers.SentryClient.Capture(new SentryEvent(exception));
                _notificationService.Error("Stopped working");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Any server error is fatal. It is reported, the message stays visible for two seconds,
        /// then the process exits with the PortInUse-specific code or with 1.
        /// </summary>
        private void Worker_ServerException(object sender, Exception exc)
        {
            Helpers.SentryClient.Capture(new SentryEvent(exc));
            
            if (exc.HResult == PortInUse)
            {
                _notificationService.Error("Port is already in use!");
                System.Threading.Thread.Sleep(2000);
                Environment.Exit(500);
                return;
            }

            _notificationService.Error("Stopped working");
            System.Threading.Thread.Sleep(2000);
            Environment.Exit(1);
        }

        /// <summary>
        /// Connectivity changes only pause or resume _client; queuing while offline is handled
        /// inside it.
        /// </summary>
        private void NetworkDisconnected(object sender, EventArgs e)
        {
            _client.Pause();
        }

        private void NetworkConnected(object sender, EventArgs e)
        {
           _client.Resume();
        }

        /// <summary>
        /// Called from a FileWatcher thread on each detected save. The session is found through the
        /// parent folder's name, which is expected to equal the SessionGuid used for the folder
        /// ProcessRequest creates; files outside any session folder are ignored. Each save is
        /// copied to a new file in a "temp" subfolder, and only that copy is uploaded, so the
        /// editor can keep writing the original. Errors are only reported, tagged with the
        /// request's org and user when known.
        /// </summary>
        private void FileChangedEvent(object sender, string filePath)
        {
            ActionRequest request = null;
            try
            {
                var folderPath = Path.GetDirectoryName(filePath);
                var folderName = new DirectoryInfo(folderPath).Name;

                request = _runningRequests.FirstOrDefault(x => x.SessionGuid.ToString() == folderName);
                if (request == null)
                    return;

                Helpers.SentryClient.AddTrail(new Breadcrumb("Queued for uploading " + request.OriginalAssetFilePid));
                
                // An expired session still matches its request, but nothing is copied or uploaded;
                // the user is asked to reopen the file.
                if (!CheckTimeToLive(request))
                {
                    _notificationService.Info("Your edit session timed out and changes could not be sent to Lannolia. Please open the file again from Lannolia to resume your session.", false);
                    return;
                }

                var tempPath = Path.Combine(folderPath, "temp");
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                var tempFilePath = Path.Combine(tempPath, request.LocalFileName);

                //Handle file name conflicts
                var index = 1;
                // Finds the first free name by putting a counter before the extension, for example
                // report.docx, then report1.docx, then report2.docx.
                while (File.Exists(tempFilePath))
                {
                    tempFilePath = Path.Combine(tempPath, Path.GetFileNameWithoutExtension(request.LocalFileName) + index++ + Path.GetExtension(request.LocalFileName));
                }
                System.Threading.Thread.Sleep(10);
                var fileInfo = new FileInfo(request.LocalFilePath);
                // CopyTo does not overwrite, so the free name found above is required.
                fileInfo.CopyTo(tempFilePath);
                // The upload reuses the request's edit URL and session id, and FilePath points at
                // the copy, which the result handlers delete later.
                _client.Upload(new LannoliaAsset
                {
                    UploadUrl = request.EditUrl,
                    FileName = request.LocalFileName,
                    FilePath = tempFilePath,
                    SessionId = request.SessionGuid,
                    MetadataName = request.Name,
                });
            }
            catch (Exception e)
            {
                Helpers.SentryClient.Capture(Helpers.WrapException(e, request?.OrgId, request?.UserId));
            }
        }

        /// <summary>
        /// Timestamp and Ttl are seconds, added onto the Unix epoch. For example, Timestamp 1000000
        /// and Ttl 3600 expire at epoch plus 1003600 s. The session stays valid while that moment
        /// is at or after the current UTC time.
        /// </summary>
        private bool CheckTimeToLive(ActionRequest request)
        {
            return Helpers.TimeUtils.EpochDateTime.AddSeconds(request.Ttl + request.Timestamp) >= DateTime.UtcNow;
        }

        /// <summary>
        /// Every request is logged, and invalid ones are then dropped. A repeat request for a
        /// running session refreshes that entry's URLs, timing and name. If the local file is still
        /// locked, the existing editor is brought forward (when a watcher exists) and success is
        /// acknowledged without a new download. Otherwise the old watcher is stopped and the file
        /// is processed again. A new session is registered before processing so later requests and
        /// saves can find it.
        /// </summary>
        private async void Worker_ActionAdded(object sender, ActionRequest request)
        {
            _dataDogApiClient.RegisterEvent("Lannolia Edit Action", JsonConvert.SerializeObject(request), "", DataDogType.Info);
            
            if(!request.IsValidRequest()) 
                return;

            var runningRequest = _runningRequests.FirstOrDefault(x => x.SessionGuid == request.SessionGuid);
            if (runningRequest != null)
            {
                runningRequest.AckUrl = request.AckUrl;
                runningRequest.DownloadUrl = request.DownloadUrl;
                runningRequest.EditUrl = request.EditUrl;
                runningRequest.SessionGuid = request.SessionGuid;
                runningRequest.Timestamp = request.Timestamp;
                runningRequest.Ttl = request.Ttl;
                runningRequest.Name = request.Name;
                // Looked up before the lock test so the same watcher decides both branches: its
                // presence allows refocusing, and otherwise it is stopped and dropped.
                var watcher = _watchers.FirstOrDefault(x => x.AssetId == runningRequest.SessionGuid);
                
                if (Helpers.CheckFileIsInUse(runningRequest.LocalFilePath))
                {
                    if (watcher != null)
                    {
                        WindowHelper.StartProcessInForeground(new Process
                        {
                            EnableRaisingEvents = true,
                            StartInfo =
                            {
                                FileName = runningRequest.LocalFilePath,
                                WorkingDirectory = Path.GetDirectoryName(runningRequest.LocalFilePath)
                            }
                        });
                    }
                    await _client.Acknowledge(new LannoliaAsset {AckUrl = request.AckUrl, SessionId = request.SessionGuid}, true, "");
                }
                else
                {
                    if (watcher != null)
                    {
                        watcher.Stop();
                        _watchers.Remove(watcher);
                    }
                    await ProcessRequest(request);
                }
            }
            else
            {
                // Registered before the download; ProcessRequest removes it again on any failure.
                _runningRequests.Add(request);
                await ProcessRequest(request);
            }
        }

        /// <summary>
        /// Works in two stages, and each stage acknowledges failure to the server and unregisters
        /// the request. First the session folder is created and the file downloaded; an empty path
        /// returns without opening or acknowledging. Then the file is opened in its associated
        /// application, a FileWatcher is bound to the right process, and success is acknowledged.
        /// </summary>
        private async Task ProcessRequest(ActionRequest request)
        {
            Helpers.SentryClient.AddTrail(new Breadcrumb("Processing request " + request.OriginalAssetFilePid));
                
            try
            {
                _notificationService.InfoWithProgressBar("Opening " + request.Name, false);
                var assetFolder = Path.Combine(_path, request.SessionGuid.ToString());
                if (!Directory.Exists(assetFolder))
                {
                    Directory.CreateDirectory(assetFolder);
                }

                request.LocalFilePath = await _client.DownloadAsset(new LannoliaAsset {SessionId = request.SessionGuid, DownloadUrl = request.DownloadUrl, MetadataName = request.Name});

                if (string.IsNullOrEmpty(request.LocalFilePath))
                    return;

                // LocalFileName is the base name reused for temp copies in FileChangedEvent.
                request.LocalFileName = Path.GetFileName(request.LocalFilePath);
            }
            catch (Exception exception)
            {
                Helpers.SentryClient.Capture(Helpers.WrapException(exception, request.OrgId, request.UserId));
                // The proxy case is recognised from the inner exception's HResult; every other
                // failure gets the generic download message.
                if(exception.InnerException?.HResult == ProxyIssue)
                    _notificationService.Error("The Lannolia app could not be reached, please check your proxy settings.");
                else
                 _notificationService.Error("Error downloading " + request?.Name);
                // Removing the request first means a later request for the same session is treated
                // as new.
                _runningRequests.Remove(request);
                
                _dataDogApiClient.RegisterEvent("Lannolia Edit Acknowledge", "Success: false \n " + exception.Message + " \n " + exception.StackTrace, "", DataDogType.Error);
                await _client.Acknowledge(new LannoliaAsset { AckUrl = request.AckUrl, SessionId = request.SessionGuid }, false, exception.Message);
                return;
            }

            try
            {
                // EnableRaisingEvents makes Exited fire, which drives session cleanup in
                // Proc_Exited.
                var proc = new Process
                {
                    EnableRaisingEvents = true,
                    StartInfo =
                    {
                        FileName = request.LocalFilePath,
                        WorkingDirectory = Path.GetDirectoryName(request.LocalFilePath)
                    }
                };
                proc.Exited += Proc_Exited;
                var processName = string.Empty;
                // On success the watcher is bound to the started process's name. Otherwise the
                // only fallback binds to a running EXCEL process, and only when exactly one
                // exists; zero or several throw into the failure branch below.
                var success = WindowHelper.StartProcessInForeground(proc);
                if (success)
                {
                    processName = proc.ProcessName;
                }
                else
                {
                    //Some processes always create another process when started, usually because of an exe launcher cache.
                    var processes = Process.GetProcessesByName("EXCEL");
                    //If we cannot find the created process or find multiple open instances, throw an exception
                    if (processes.Length != 1)
                    {
                        Helpers.SentryClient.Capture(new SentryEvent($"Cannot open file {request.LocalFileName}. Found {processes.Length} instances of EXCEL running."));
                        throw new Exception("Cannot open file " + request.LocalFileName);
                    }
                    
                    proc = processes.First();
                    proc.EnableRaisingEvents = true;
                    processName = proc.ProcessName;
                    proc.Exited += Proc_Exited;
                }

                // A file already watched keeps its existing watcher, so a reopened session does
                // not get a second one reporting the same saves.
                if (_watchers.FirstOrDefault(x => x.WatchedFile == request.LocalFilePath) == null)
                {
                    var correctPid = GetCorrectProcessId(proc);
                    var w = new FileWatcher(request.SessionGuid, request.LocalFilePath, FileChangedEvent, correctPid)
                    {
                        ProcessName = processName
                    };
                    _watchers.Add(w);
                    w.Start();
                }

                await _client.Acknowledge(new LannoliaAsset {AckUrl = request.AckUrl, SessionId = request.SessionGuid}, true, "");
                _dataDogApiClient.RegisterEvent("Lannolia Edit Acknowledge", "Success: true", "", DataDogType.Info);
            }
            catch (Exception ex)
            {
                ex.Data.Add("Lannolia Edit message", "Lannolia Edit Acknowledge");
                Helpers.SentryClient.Capture(Helpers.WrapException(ex, request.OrgId, request.UserId));
                _runningRequests.Remove(request);
                
                _dataDogApiClient.RegisterEvent("Lannolia Edit Acknowledge", "Success: false", "", DataDogType.Error);
                await _client.Acknowledge(new LannoliaAsset {AckUrl = request.AckUrl, SessionId = request.SessionGuid}, false, ex.Message);
                _notificationService.Error("Error opening " + request.Name);
                return;
            }

            // The name comes from the watcher for this file, so the message reflects the process
            // actually bound; with no watcher it falls to the default.
            _notificationService.Info("Opened " + request.Name + " in " + GetProcessDisplayName(_watchers.FirstOrDefault(x => x.WatchedFile == request.LocalFilePath)?.ProcessName), true);
        }

        /// <summary>
        /// Unlisted names, including null, map to the generic "Office".
        /// </summary>
        private string GetProcessDisplayName(string processName)
        {
            switch (processName)
            {
                case "EXCEL":
                    return "Microsoft Excel";
                case "POWERPNT":
                    return "Microsoft PowerPoint";
                case "WINWORD":
                    return "Microsoft Word";
                default:
                    return "Office";
            }
        }

        /// <summary>
        /// For swriter, scalc or simpress, the watcher is bound to the single running soffice.bin
        /// process instead of the launched one. The method polls every 10 ms until exactly one such
        /// process exists; every other process keeps its own id.
        /// </summary>
        private int GetCorrectProcessId(Process proc)
        {
            string image = proc.ProcessName;
            if (image == "swriter" || image == "scalc" || image == "simpress")
            {
                var processes = Process.GetProcessesByName("soffice.bin");
                var attempts = 0;
                while (processes.Length != 1)
                {
                    // The post-increment compares before counting, so the exception comes on the
                    // 1001st round, after 1000 re-queries.
                    if (attempts++ == SofficeAttempts)
                        throw new Exception("Found " + processes.Length + " instances of soffice.bin running.");
                    processes = Process.GetProcessesByName("soffice.bin");
                    Task.Delay(10).Wait();
                }

                return processes[0].Id;
            }

            return proc.Id;
        }

        /// <summary>
        /// Handles the exit of a watched editor. Each watcher bound to the exited id is rebound to
        /// another running process with the same name, and that process's Exited is hooked, so the
        /// session survives while any such process remains. Only when none is left is the watcher
        /// stopped, its request removed and the working file deleted.
        /// </summary>
        private void Proc_Exited(object sender, EventArgs e)
        {
            var process = (Process) sender;
            var processWatchers = _watchers.Where(x => x.ProcessId == process.Id).ToList();
            ActionRequest request = null;
            try
            {
                foreach (var processWatcher in processWatchers)
                {
                    Process[] processes = Process.GetProcessesByName(processWatcher.ProcessName);
                    if (processes.Length > 0)
                    {
                        // Which same-named process is picked does not matter; when it exits, this
                        // handler runs again and repeats the check.
                        var proc = processes[0];

                        proc.EnableRaisingEvents = true;
                        proc.Exited += Proc_Exited;
                        processWatcher.ProcessId = proc.Id;
                    }
                    else
                    {
                        processWatcher.Stop();
                        lock (_watchers)
                        {
                            _watchers.Remove(processWatcher);
                        }

                        // The request is matched by the watcher's AssetId, which holds the session
                        // GUID.
                        request = _runningRequests.FirstOrDefault(x => x.SessionGuid == processWatcher.AssetId);
                        if (request != null)
                        {
                            lock (_runningRequests)
                            {
                                _runningRequests.Remove(request);
                            }

                            try
                            {
                                Helpers.SentryClient.AddTrail(new Breadcrumb("Cleaning file " + request.OriginalAssetFilePid));
                                // Only the working file is deleted here; temp upload copies are
                                // removed by the upload result handlers.
                                File.Delete(request.LocalFilePath);
                            }
                            catch (Exception exception)
                            {
                                Helpers.SentryClient.Capture(Helpers.WrapException(exception, request.OrgId, request.UserId));
                            }
                        }
                    }
                }
            }
            catch(Exception exception)
            {
                Helpers.SentryClient.Capture(Helpers.WrapException(exception, request?.OrgId, request?.UserId));
            }
        }
    }
}
