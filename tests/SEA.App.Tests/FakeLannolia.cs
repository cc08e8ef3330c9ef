/*
 * Serves one request at a time on a single background thread and logs each one before answering.
 * WaitFor lets tests poll that log for what the program sent and for what it never sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace SEA.App.Tests
{
    // Lannolia's side in the tests, where the program's settings point (localhost:5080): documents, uploads,
    // acknowledgements, the update folder and the telemetry intakes. It records every request it takes.
    public class FakeLannolia
    {
        public const string Url = "http://localhost:5080/";
        /// <summary>
        /// Entries read "METHOD /path body" in arrival order. The list is locked because the
        /// listener thread adds entries while tests read them.
        /// </summary>
        private readonly List<string> _requests = new List<string>();

        public FakeLannolia()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            // The listener is never stopped; the background thread ends with the test process.
            new Thread(() =>
            {
                while (true)
                    Answer(listener.GetContext());
            }) {IsBackground = true}.Start();
        }

        // Waits until the count-th request starting with the given text arrives, and returns it (null after the wait).
        public string WaitFor(string start, int count = 1, int milliseconds = 15000)
        {
            // The search runs before the timeout check, so milliseconds 0 checks once. For
            // example, WaitFor("GET /x", 2, 0) gives null at once unless two such requests are
            // already logged.
            for (var waited = 0; ; waited += 100)
            {
                lock (_requests)
                {
                    // count 1 takes the first match, count 2 skips one, and so on.
                    var request = _requests.Where(x => x.StartsWith(start)).Skip(count - 1).FirstOrDefault();
                    if (request != null || waited >= milliseconds)
                        return request;
                }

                Thread.Sleep(100);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            // The body is read in full before logging, so a multipart upload's file text shows in
            // its entry.
            var body = new StreamReader(request.InputStream).ReadToEnd();
            lock (_requests)
                _requests.Add(request.HttpMethod + " " + request.Url.AbsolutePath + " " + body);

            var path = request.Url.AbsolutePath;
            var answer = "";
            if (path == "/old")
                response.StatusCode = 426;
            else if (path == "/missing")
                response.StatusCode = 404;
            else if (path == "/updates/version.txt")
                answer = "1.0.0.0";
            else if (request.HttpMethod == "GET")
            {
                answer = "document " + path;
                response.AddHeader("Content-Disposition", "attachment; filename=" + Path.GetFileName(path));
            }

            var bytes = Encoding.UTF8.GetBytes(answer);
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
