/*
 * Talks to the Lannolia server. It downloads assets and the installer to disk, acknowledges
 * actions, checks the version, and uploads saved files from a queue on its own background thread.
 * Every request goes through Send, which retries transient failures and raises VersionMismatch on
 * 426. Upload, Pause and Resume share the queue and pause flag with SendUploads under a lock on
 * the queue, and Monitor Wait and Pulse wake that thread. Downloads and uploads both stream
 * through Copy, which reports percentages through ProgressBarChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using SEA.App.Models;
using SharpRaven.Data;

namespace SEA.App.Services
{
    public class LannoliaService
    {
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly AsyncRetryPolicy<HttpResponseMessage> _retryPolicy;
        private readonly string _path;
        /// <summary>
        /// Holds at most one asset per session, oldest first. It is guarded by locking on the list
        /// itself, which is also the monitor SendUploads waits on.
        /// </summary>
        private readonly List<LannoliaAsset> _uploadQueue = new List<LannoliaAsset>();
        /// <summary>
        /// Only stops SendUploads from taking the next asset; an upload already started goes on.
        /// </summary>
        private bool _paused;

        public event EventHandler<LannoliaAsset> FileUploaded;
        public event EventHandler<LannoliaAsset> FileSkipped;
        public event EventHandler<Tuple<LannoliaAsset, Exception>> FileUploadFailed;
        public event EventHandler<LannoliaAsset> FileQueuedForUpload;
        /// <summary>
        /// For uploads this is raised on the upload thread, not on the caller's thread.
        /// </summary>
        public event EventHandler<int> ProgressBarChanged;
        public event EventHandler<LannoliaAsset> FileUploading;
        public event EventHandler VersionMismatch;

        public LannoliaService(string version, string path, bool installedUsingExe)
        {
            _path = path;
            _httpClient.DefaultRequestHeaders.Add("Lannolia-Edit-Version", version);
            _httpClient.DefaultRequestHeaders.Add("Lannolia-Edit-Installed-Using", installedUsingExe ? "exe" : "msi");
            // Retries a thrown HttpRequestException, any 5xx or a 408 three times, after waits of
            // 1, 2 and 3 seconds. That allows at most four tries and six seconds of waiting. A 4xx
            // such as 404 or 426 is returned at once.
            _retryPolicy = Policy.Handle<HttpRequestException>()
                .OrResult<HttpResponseMessage>(response => (int) response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout)
                .WaitAndRetryAsync(3, attempt => TimeSpan.FromSeconds(attempt));
            // One background thread per instance runs SendUploads for the life of the process;
            // being a background thread, it does not keep the process alive.
            new Thread(SendUploads) {IsBackground = true}.Start();
        }

        public async Task<string> DownloadAsset(LannoliaAsset asset)
        {
            using (var response = await Send(() => new HttpRequestMessage(HttpMethod.Get, asset.DownloadUrl)))
            {
                // Send has already raised VersionMismatch; null tells the caller that nothing was
                // saved.
                if (response.StatusCode == HttpStatusCode.UpgradeRequired)
                    return null;

                response.EnsureSuccessStatusCode();
                var disposition = response.Content.Headers.ContentDisposition;
                // filename* is preferred over filename, and quotes are stripped; with neither,
                // MetadataName is used. Path.GetFileName keeps only the last segment, so
                // "../x.docx" becomes "x.docx" under _path/SessionId. File.Create does not create
                // that folder, so it must already exist.
                var fileName = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"');
                var filePath = Path.Combine(_path, asset.SessionId.ToString(), Path.GetFileName(string.IsNullOrEmpty(fileName) ? asset.MetadataName : fileName));
                await Save(response, filePath);
                return filePath;
            }
        }

        public async Task Acknowledge(LannoliaAsset asset, bool success, string message)
        {
            try
            {
                // The anonymous type fixes the JSON order as sessionId, success, message.
                var body = JsonConvert.SerializeObject(new {sessionId = asset.SessionId, success, message});
                using (var response = await Send(() => new HttpRequestMessage(HttpMethod.Post, asset.AckUrl) {Content = new StringContent(body, Encoding.UTF8, "application/json")}))
                    response.EnsureSuccessStatusCode();
            }
            catch (Exception exception)
            {
                // Any failure, including a non-success status, is captured and swallowed, so
                // awaiting this never throws.
                Helpers.SentryClient.Capture(new SentryEvent(exception));
            }
        }

        public void Upload(LannoliaAsset asset)
        {
            LannoliaAsset skipped;
            bool paused;
            lock (_uploadQueue)
            {
                // Only an asset that is still queued can be replaced. The newer save goes to the
                // end of the queue, not into the old one's place. With no match, Remove(null)
                // changes nothing.
                skipped = _uploadQueue.FirstOrDefault(x => x.SessionId == asset.SessionId);
                _uploadQueue.Remove(skipped);
                _uploadQueue.Add(asset);
                paused = _paused;
                // Wakes SendUploads even while paused; it rechecks _paused and goes back to
                // waiting.
                Monitor.Pulse(_uploadQueue);
            }

            // Both events are raised after the lock is released, so handlers run without holding
            // the queue.
            if (skipped != null)
                FileSkipped?.Invoke(this, skipped);
            // Raised only while paused; otherwise the asset goes straight on, and FileUploading
            // follows from the upload thread.
            if (paused)
                FileQueuedForUpload?.Invoke(this, asset);
        }

        public void Pause()
        {
            lock (_uploadQueue)
            {
                _paused = true;
            }
        }

        public void Resume()
        {
            lock (_uploadQueue)
            {
                _paused = false;
                Monitor.Pulse(_uploadQueue);
            }
        }

        public async Task<bool> CheckVersion(string url, string version)
        {
            // url must end with "/" because the file name is appended to it.
            using (var response = await Send(() => new HttpRequestMessage(HttpMethod.Get, url + "version.txt")))
            {
                response.EnsureSuccessStatusCode();
                return new Version(version) >= new Version((await response.Content.ReadAsStringAsync()).Trim());
            }
        }

        public async Task<string> DownloadUpdate(string url)
        {
            using (var response = await Send(() => new HttpRequestMessage(HttpMethod.Get, url + "LannoliaEditSetup.exe")))
            {
                response.EnsureSuccessStatusCode();
                // A fixed temp path, overwritten by each download.
                var filePath = Path.Combine(Path.GetTempPath(), "LannoliaEditSetup.exe");
                await Save(response, filePath);
                return filePath;
            }
        }

        private void SendUploads()
        {
            while (true)
            {
                LannoliaAsset asset;
                lock (_uploadQueue)
                {
                    // A while, not an if, because Upload and Resume may pulse while the service is
                    // still paused or the queue is empty.
                    while (_paused || _uploadQueue.Count == 0)
                        Monitor.Wait(_uploadQueue);
                    asset = _uploadQueue[0];
                    _uploadQueue.RemoveAt(0);
                }

                FileUploading?.Invoke(this, asset);
                try
                {
                    // Send builds new content on every try, so a retry reopens the file and
                    // streams it again through ProgressContent.
                    using (var response = Send(() => new HttpRequestMessage(HttpMethod.Post, asset.UploadUrl)
                    {
                        Content = new MultipartFormDataContent {{new ProgressContent(asset.FilePath, this), "file", asset.FileName}}
                    }).Result)
                        response.EnsureSuccessStatusCode();
                    FileUploaded?.Invoke(this, asset);
                }
                catch (Exception exception)
                {
                    // .Result wraps a failure inside Send in an AggregateException, which is
                    // unwrapped here. EnsureSuccessStatusCode throws its HttpRequestException
                    // directly, as the 404 case in the tests shows. A failed asset is reported,
                    // not queued again.
                    FileUploadFailed?.Invoke(this, Tuple.Create(asset, exception is AggregateException ? exception.InnerException : exception));
                }
            }
        }

        private async Task<HttpResponseMessage> Send(Func<HttpRequestMessage> request)
        {
            // Takes a factory because an HttpRequestMessage can be sent only once, so each retry
            // needs a new one. ResponseHeadersRead returns once the headers arrive and leaves the
            // body to stream, so callers must dispose the response.
            var response = await _retryPolicy.ExecuteAsync(() => _httpClient.SendAsync(request(), HttpCompletionOption.ResponseHeadersRead));
            // The 426 is raised here and still returned, so each caller decides what to do with
            // it.
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
                VersionMismatch?.Invoke(this, EventArgs.Empty);
            return response;
        }

        private async Task Save(HttpResponseMessage response, string filePath)
        {
            using (var source = await response.Content.ReadAsStreamAsync())
            using (var target = File.Create(filePath))
            {
                await Copy(source, target, response.Content.Headers.ContentLength);
            }
        }

        private async Task Copy(Stream source, Stream target, long? length)
        {
            // Progress goes out as 0 first, then each time the whole percentage grows, then 100.
            // Example: 200000 bytes read in full 81920-byte buffers gives 40, 81, 100, and then
            // 100 again.
            var buffer = new byte[81920];
            long copied = 0;
            int read, progress = 0;
            ProgressBarChanged?.Invoke(this, 0);
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await target.WriteAsync(buffer, 0, read);
                copied += read;
                // A null, zero or negative length skips this step, so only 0 and 100 are sent.
                if (length > 0 && copied * 100 / length > progress)
                    ProgressBarChanged?.Invoke(this, progress = (int) (copied * 100 / length));
            }

            ProgressBarChanged?.Invoke(this, 100);
        }

        /// <summary>
        /// A multipart part that streams the file through Copy, so uploads report progress as
        /// downloads do. The file is read only when the request body is written.
        /// </summary>
        private class ProgressContent : HttpContent
        {
            private readonly string _filePath;
            private readonly LannoliaService _service;

            public ProgressContent(string filePath, LannoliaService service)
            {
                _filePath = filePath;
                _service = service;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                using (var file = File.OpenRead(_filePath))
                {
                    await _service.Copy(file, stream, file.Length);
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                // Reporting the file size lets the enclosing multipart content know its total
                // length. The file must not change size between this call and the send.
                length = new FileInfo(_filePath).Length;
                return true;
            }
        }
    }
}
