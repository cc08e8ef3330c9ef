/*
 * Runs the whole program in-process against FakeLannolia. Tests post actions to its local HTTPS
 * server on port 17010, then check what reaches the fake and what appears on disk. Other tests
 * drive LannoliaService and KestrelServer directly. Parallel runs are off because every test
 * shares the one program, ports 17010 and 5080, and the BROWSER variable that the tests point at
 * the editor command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using SEA.App.Models;
using SEA.App.Services;
using SEA.LocalServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SEA.App.Tests
{
    // Starts the program as its Main does, on a UI thread of its own, with Lannolia faked on localhost:5080.
    public class ProgramFixture
    {
        public readonly FakeLannolia Lannolia = new FakeLannolia();
        /// <summary>
        /// Accepts any server certificate, so the program's certificate.pfx need not be trusted by
        /// the machine.
        /// </summary>
        public readonly HttpClient Https = new HttpClient(new HttpClientHandler {ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true});

        public ProgramFixture()
        {
            // Set before the program starts, so every document it opens goes to Editor.
            Environment.SetEnvironmentVariable("BROWSER", Editor);
            //The certificate goes next to the executable that runs the tests, as it goes next to the program's
            File.Copy(Certificate, Path.Combine(Application.StartupPath, "certificate.pfx"), true);
            // Runs the assembly's entry point as Main would. Application.Run keeps this thread
            // busy, and because it is a background thread, it ends with the test process. STA is
            // what WinForms needs.
            var main = new Thread(() => typeof(BusinessLogic).Assembly.EntryPoint.Invoke(null, null)) {IsBackground = true};
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            // The version check shows that startup has got that far. WaitFor gives up after 15
            // seconds without failing.
            Lannolia.WaitFor("GET /updates/version.txt");
        }

        //The editor stands open for a few seconds, then closes
        public const string Editor = "timeout 6 tail -f";

        public static string Certificate => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificate.pfx");
    }

    public class JobTests : IClassFixture<ProgramFixture>
    {
        private const string Url = FakeLannolia.Url;
        private readonly FakeLannolia _lannolia;
        private readonly HttpClient _https;

        public JobTests(ProgramFixture fixture)
        {
            _lannolia = fixture.Lannolia;
            _https = fixture.Https;
        }

        /// <summary>
        /// Builds a valid action for name. age moves Timestamp back in seconds, so age 7200 with
        /// Ttl 3600 is a session two hours old that had one hour to live.
        /// </summary>
        private static ActionRequest Action(string name, long age = 0)
        {
            return new ActionRequest
            {
                SessionGuid = Guid.NewGuid(), Name = name, OrgId = "org", UserId = "user",
                DownloadUrl = Url + "documents/" + name, EditUrl = Url + "documents/" + name, AckUrl = Url + "ack",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - age, Ttl = 3600
            };
        }

        private async Task<HttpStatusCode> Post(ActionRequest action)
        {
            // Sends no Origin header, so the local server lets the request through.
            var response = await _https.PostAsync("https://localhost:17010/action", new StringContent(JsonConvert.SerializeObject(action)));
            return response.StatusCode;
        }

        private string Ack(ActionRequest action, bool success, int count = 1)
        {
            // Matches the start of the acknowledgement JSON, which relies on Acknowledge writing
            // sessionId before success. bool.ToString gives "True", which is lowered to "true".
            // count picks the n-th acknowledgement for the same session.
            return _lannolia.WaitFor("POST /ack {\"sessionId\":\"" + action.SessionGuid + "\",\"success\":" + success.ToString().ToLower(), count);
        }

        private static string LocalPath(ActionRequest action)
        {
            // Where the tests expect the program to keep a session's document.
            return Path.Combine(Path.GetTempPath(), "SEAFiles", action.SessionGuid.ToString(), action.Name);
        }

        private static bool WaitUntil(Func<bool> condition, int milliseconds = 20000)
        {
            // Polls every 100 ms for up to 20 seconds; the final check counts even after the time
            // is up.
            for (var waited = 0; waited < milliseconds && !condition(); waited += 100)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public async Task Start_LocalServerAnswersTheVersionOverHttps()
        {
            // The same version that Main passes to BusinessLogic.
            Assert.Equal(typeof(BusinessLogic).Assembly.GetName().Version.ToString(), await _https.GetStringAsync("https://localhost:17010/version"));
        }

        [Fact]
        public async Task Open_DownloadsOpensAndAcknowledges_ReopensAndCleansUpWhenTheEditorCloses()
        {
            var action = Action("open.xlsx");
            // OK means only that the server took the action; the acknowledgement confirms the
            // document was opened.
            Assert.Equal(HttpStatusCode.OK, await Post(action));
            Assert.NotNull(Ack(action, true));
            // The content is what FakeLannolia answers to that GET.
            Assert.Equal("document /documents/open.xlsx", File.ReadAllText(LocalPath(action)));
            // The open is also reported to the DataDog intake.
            Assert.NotNull(_lannolia.WaitFor("POST /api/v1/events {\"title\":\"Lannolia Edit Action\""));

            //Still open in the editor: brought to the front, not downloaded again
            using (File.Open(LocalPath(action), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // The exclusive handle makes the document look in use while this action arrives.
                await Post(action);
                Assert.NotNull(Ack(action, true, 2));
            }

            // Wait 0: by now only one download may have happened.
            Assert.Null(_lannolia.WaitFor("GET /documents/open.xlsx", 2, 0));

            //No longer in use: opened anew
            await Post(action);
            Assert.NotNull(Ack(action, true, 3));
            // With the file released, the third action downloads it a second time.
            Assert.NotNull(_lannolia.WaitFor("GET /documents/open.xlsx", 2));

            // The file is removed once the editor, which runs for six seconds, closes.
            Assert.True(WaitUntil(() => !File.Exists(LocalPath(action))));
        }

        [Fact]
        public async Task Open_ThroughALauncher_AcknowledgesAndWatchesTheEditorItHandsTheDocumentTo()
        {
            //The launcher starts "EXCEL", which stands open for a few seconds, and exits as soon as it runs
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launcher")).FullName;
            // A copy of sleep named EXCEL, so /proc/<pid>/comm reads EXCEL.
            File.Copy("/bin/sleep", Path.Combine(folder, "EXCEL"), true);
            // The script starts EXCEL in the background with 4 seconds, spins until that process
            // shows the name, and then exits. The program thus sees its launcher end while the
            // editor keeps running.
            File.WriteAllText(Path.Combine(folder, "launch"), "\"$(dirname \"$0\")/EXCEL\" 4 & until grep -qx EXCEL /proc/$!/comm; do sleep 0.01; done");
            Environment.SetEnvironmentVariable("BROWSER", "sh " + Path.Combine(folder, "launch"));
            try
            {
                var action = Action("launched.xlsx");
                await Post(action);
                Assert.NotNull(Ack(action, true));
                // Cleanup after EXCEL has ended shows that the program watched the editor, not the
                // launcher.
                Assert.True(WaitUntil(() => !File.Exists(LocalPath(action))));
            }
            finally
            {
                // Restores the editor for the other tests, even if an assertion failed.
                Environment.SetEnvironmentVariable("BROWSER", ProgramFixture.Editor);
            }
        }

        [Fact]
        public async Task Open_InvalidActionIsIgnored_AndAFailedDownloadIsAcknowledgedAsFailed()
        {
            var invalid = Action("invalid.xlsx");
            // A relative AckUrl fails IsValidRequest, yet the server still answers 200 because it
            // checks only the JSON.
            invalid.AckUrl = "ack";
            Assert.Equal(HttpStatusCode.OK, await Post(invalid));
            // Truncated JSON throws in the server and gets 400.
            var notJson = await _https.PostAsync("https://localhost:17010/action", new StringContent("[1,"));
            Assert.Equal(HttpStatusCode.BadRequest, notJson.StatusCode);
            var otherPage = new HttpRequestMessage(HttpMethod.Post, "https://localhost:17010/action") {Content = new StringContent(JsonConvert.SerializeObject(Action("elsewhere.xlsx")))};
            // A foreign Origin is refused with 403 before the body is read.
            otherPage.Headers.Add("Origin", "https://elsewhere.example");
            Assert.Equal(HttpStatusCode.Forbidden, (await _https.SendAsync(otherPage)).StatusCode);

            var missing = Action("missing");
            // The fake answers 404, so the download fails and a false acknowledgement follows.
            missing.DownloadUrl = Url + "missing";
            await Post(missing);
            Assert.NotNull(Ack(missing, false));
            // Wait 0: by the time that acknowledgement arrived, neither refused action had led to
            // a download.
            Assert.Null(_lannolia.WaitFor("GET /documents/invalid.xlsx", 1, 0));
            Assert.Null(_lannolia.WaitFor("GET /documents/elsewhere.xlsx", 1, 0));
        }

        [Fact]
        public async Task SaveBack_UploadsEachSave_ButNothingOnceTheSessionExpired()
        {
            var action = Action("save.docx");
            // 7200 seconds old with a Ttl of 3600, so this session has already expired.
            var expired = Action("expired.docx", 7200);
            foreach (var session in new[] {action, expired})
            {
                await Post(session);
                Assert.NotNull(Ack(session, true));
                //The editor holds the document, then saves it
                using (File.Open(LocalPath(session), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Thread.Sleep(1100);
                File.WriteAllText(LocalPath(session), "edited " + session.Name);
            }

            // The multipart body holds the new text.
            Assert.Contains("edited save.docx", _lannolia.WaitFor("POST /documents/save.docx"));
            var tempFolder = Path.Combine(Path.GetDirectoryName(LocalPath(action)), "temp");
            // The session folder's temp subfolder must end up empty after the upload.
            Assert.True(WaitUntil(() => Directory.GetFiles(tempFolder).Length == 0));
            // Two seconds without any upload for the expired session.
            Assert.Null(_lannolia.WaitFor("POST /documents/expired.docx", 1, 2000));
        }

        [Fact]
        public void Upload_QueuesWhilePaused_SkipsAnOlderSave_SendsOnResume_ReportsFailure()
        {
            var events = new List<string>();
            // A service of its own with its own upload thread, separate from the program's.
            var service = new LannoliaService("1.0.0.0", Path.GetTempPath(), true);
            service.FileQueuedForUpload += (sender, asset) => events.Add("queued " + asset.FileName);
            service.FileSkipped += (sender, asset) => events.Add("skipped " + asset.FileName);
            service.FileUploaded += (sender, asset) => events.Add("uploaded " + asset.FileName);
            // Item2 is the exception after unwrapping, so its type name shows the real failure.
            service.FileUploadFailed += (sender, failure) => events.Add("failed " + failure.Item1.FileName + " " + failure.Item2.GetType().Name);
            // Writes a temp file holding "saved " plus the name and wraps it as an asset for that
            // session and URL.
            LannoliaAsset Save(string fileName, Guid session, string url)
            {
                var path = Path.GetTempFileName();
                File.WriteAllText(path, "saved " + fileName);
                return new LannoliaAsset {SessionId = session, FileName = fileName, FilePath = path, UploadUrl = url};
            }

            var sessionId = Guid.NewGuid();
            // While paused, all three uploads stay queued and each raises FileQueuedForUpload.
            service.Pause();
            service.Upload(Save("first", sessionId, Url + "documents/queue"));
            // The same session replaces "first": FileSkipped for "first", then queued for
            // "second".
            service.Upload(Save("second", sessionId, Url + "documents/queue"));
            // Another session is not merged; its /missing URL gives 404 and a failure.
            service.Upload(Save("other", Guid.NewGuid(), Url + "missing"));
            // Sends "second" and then "other", in queue order.
            service.Resume();

            // Handlers run on the upload thread, so the test polls until the sixth event arrives.
            Assert.True(WaitUntil(() => events.Count == 6));
            Assert.Equal(new[] {"queued first", "skipped first", "queued second", "queued other", "uploaded second", "failed other HttpRequestException"}, events);
            Assert.Contains("saved second", _lannolia.WaitFor("POST /documents/queue"));
        }

        [Fact]
        public async Task Update_ChecksTheVersionBothWays_AndDownloadsTheInstaller()
        {
            var service = new LannoliaService("1.0.0.0", Path.GetTempPath(), true);
            Assert.False(await service.CheckVersion(Url + "updates/", "0.9.0.0"));
            Assert.True(await service.CheckVersion(Url + "updates/", "1.0.0.0"));
            var installer = await service.DownloadUpdate(Url + "updates/");
            Assert.EndsWith(".exe", installer);
            // The fake answers any GET with "document" plus the path, so the installer holds that
            // text.
            Assert.Equal("document /updates/LannoliaEditSetup.exe", File.ReadAllText(installer));
        }

        [Fact]
        public async Task VersionMismatch_IsRaisedOn426_AndNothingIsDownloaded()
        {
            // FakeLannolia answers 426 for /old whatever version header is sent.
            var service = new LannoliaService("0.1.0.0", Path.GetTempPath(), true);
            var raised = false;
            service.VersionMismatch += (sender, e) => raised = true;
            // 426 is not retried: Send raises VersionMismatch, and DownloadAsset returns null
            // before anything is saved.
            Assert.Null(await service.DownloadAsset(new LannoliaAsset {SessionId = Guid.NewGuid(), DownloadUrl = Url + "old"}));
            Assert.True(raised);
        }

        [Fact]
        public void PortInUse_RaisesServerExceptionThatBusinessLogicTellsApart()
        {
            // The fixture's program already listens on 17010, so this second server cannot bind.
            // Start catches the error and raises ServerException before it returns.
            var server = new KestrelServer(17010, new X509Certificate2(ProgramFixture.Certificate, "<certificate-password>"));
            Exception raised = null;
            server.ServerException += (sender, exception) => raised = exception;
            server.Start();
            Assert.IsAssignableFrom<IOException>(raised);
            // Both the exception type and its exact HResult are checked.
            Assert.Equal(-2146232800, raised.HResult);
        }

        [Fact]
        public async Task Telemetry_AFailedAcknowledgeGoesToSentryWithoutThrowing()
        {
            var service = new LannoliaService("1.0.0.0", Path.GetTempPath(), true);
            // /missing answers 404; Acknowledge catches the resulting HttpRequestException and
            // returns normally.
            await service.Acknowledge(new LannoliaAsset {AckUrl = Url + "missing", SessionId = Guid.NewGuid()}, true, "");
            // The capture reaches the fake as a Sentry envelope post.
            Assert.NotNull(_lannolia.WaitFor("POST /api/1/envelope/"));
        }
    }
}
