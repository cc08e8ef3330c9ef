/*
 * Runs a small HTTPS endpoint on the loopback interface through which the Lannolia page hands
 * actions to the app. Start builds a Kestrel host that passes every request to Handle. Handle
 * checks the Origin, adds CORS headers, answers preflights and /version, and turns a POST to
 * /action into an ActionRequest raised through the static ActionAdded event. A failure to start
 * the host is reported through ServerException instead of being thrown, so the caller must
 * subscribe before calling Start.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using SEA.App.Models;
using SEA.App.Properties;

namespace SEA.LocalServer
{
    public class KestrelServer
    {
        /// <summary>
        /// Static, so subscribers hear actions from every instance. It is raised synchronously
        /// inside the request, so the caller's 200 answer waits until the handlers return.
        /// </summary>
        public static event EventHandler<ActionRequest> ActionAdded;
        /// <summary>
        /// Static text that /version answers with; set it before requests arrive.
        /// </summary>
        public static string AppVersion { get; set; }
        /// <summary>
        /// Raised only from Start, when building or starting the host throws, for example when the
        /// port is already taken.
        /// </summary>
        public event EventHandler<Exception> ServerException;

        private readonly int _port;
        private readonly X509Certificate2 _certificate;

        public KestrelServer(int port, X509Certificate2 certificate)
        {
            _port = port;
            _certificate = certificate;
        }

        public void Start()
        {
            try
            {
                // Returns once Kestrel is listening; the host is not kept, so nothing here stops
                // it. Binding to loopback means other machines cannot reach the port.
                new WebHostBuilder()
                    .UseKestrel(options => options.Listen(IPAddress.Loopback, _port, listen => listen.UseHttps(_certificate)))
                    .Configure(app => app.Run(Handle))
                    .Build()
                    .Start();
            }
            catch (Exception exception)
            {
                ServerException?.Invoke(this, exception);
            }
        }

        private async Task Handle(HttpContext context)
        {
            var response = context.Response;
            //Only the Lannolia page may send actions: a browser names the page that sends a request
            var origin = context.Request.Headers["Origin"];
            // A request with no Origin header, such as one from the tests' HttpClient, passes. A
            // different origin gets 403 before any CORS header is added.
            if (origin.Count > 0 && origin != Resources.LannoliaOrigin)
            {
                response.StatusCode = 403;
                return;
            }

            // These headers go on every answer that passes the origin check, including 400 and
            // 404. Allow-Private-Network lets a public page's preflight reach this loopback
            // server.
            response.Headers["Access-Control-Allow-Origin"] = Resources.LannoliaOrigin;
            response.Headers["Access-Control-Allow-Headers"] = "*";
            response.Headers["Access-Control-Allow-Private-Network"] = "true";
            // A preflight gets 204 for any path, before path matching.
            if (HttpMethods.IsOptions(context.Request.Method))
            {
                response.StatusCode = 204;
            }
            else if (context.Request.Path == "/version")
            {
                // Answered for any method, not only GET.
                await response.WriteAsync(AppVersion);
            }
            else if (context.Request.Path == "/action" && HttpMethods.IsPost(context.Request.Method))
            {
                ActionRequest request;
                try
                {
                    // The whole body is read. A body of "null" or an empty body deserializes to
                    // null, and truncated JSON such as "[1," throws JsonException; both end in
                    // 400.
                    request = JsonConvert.DeserializeObject<ActionRequest>(await new StreamReader(context.Request.Body).ReadToEndAsync());
                }
                catch (JsonException)
                {
                    request = null;
                }

                if (request == null)
                {
                    response.StatusCode = 400;
                    return;
                }

                // The action is not checked with IsValidRequest here, so a well-formed but invalid
                // action still gets the default 200.
                ActionAdded?.Invoke(this, request);
            }
            else
            {
                // Other paths, and /action with any method but POST or OPTIONS.
                response.StatusCode = 404;
            }
        }
    }
}
