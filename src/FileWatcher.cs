/*
 * Polls one file on its own thread and invokes the handler whenever the file's last-write time
 * moves past the last one seen, starting only once the file has been seen locked. Start launches
 * the loop, and Stop just clears the flag, so the loop ends after its current sleep. ProcessId and
 * ProcessName are not used by the polling; the owner uses them to match watchers to editor
 * processes.
 */
using System;
using System.IO;
using System.Threading;

namespace SEA.App
{
    public class FileWatcher
    {
        /// <summary>
        /// With MaxValue no write time compares greater, so nothing fires until the baseline is
        /// taken when the file is first seen locked.
        /// </summary>
        private DateTime _lastChangeTime = DateTime.MaxValue;
        private event EventHandler<string> FileChangedEvent;
        private readonly int _pollingInterval;
        private readonly FileInfo _fileInfo;
        private bool _isRunning;
        private bool _fileLocked;
        private Thread _watcherThread;
       
        public string WatchedFile { get; }
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public Guid AssetId { get; }

        public FileWatcher(Guid assetId, string filePath, EventHandler<string> fileChangedEventHandler, int processId, int pollingInterval = 100)
        {
            AssetId = assetId;
            _pollingInterval = pollingInterval;
            _fileInfo = new FileInfo(filePath);
            FileChangedEvent = fileChangedEventHandler;
            WatchedFile = filePath;
            ProcessId = processId;
            _fileLocked = false;
        }

        public void Start()
        {
            _isRunning = true;
            _watcherThread = new Thread(Run);
            _watcherThread.Start();
        }

        public void Stop()
        {
            _isRunning = false;
        }

        private void Run()
        {
            while (_isRunning)
            {
                // After the first locked result _fileLocked never resets, and later writes are
                // compared against the last reported time.
                if (!_fileLocked)
                {
                    _fileLocked = Helpers.CheckFileIsInUse(_fileInfo.FullName);
                    if (_fileLocked)
                    {
                        _fileInfo.Refresh();
                        _lastChangeTime = _fileInfo.LastWriteTimeUtc;
                    }
                }
                _fileInfo.Refresh();
                if (_fileInfo.LastWriteTimeUtc > _lastChangeTime)
                {
                    _lastChangeTime = _fileInfo.LastWriteTimeUtc;
                    FileChangedEvent?.Invoke(this, _fileInfo.FullName);
                }
                Thread.Sleep(_pollingInterval);
            }
        }
    }
}
