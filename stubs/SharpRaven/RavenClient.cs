// Stand-in for SharpRaven's RavenClient (SharpRaven is not served by NuGet): only the members Lannolia Edit
// calls; every event and breadcrumb is handed on to the Sentry package, which sends it to the DSN.
using System.Collections.Generic;
using System.Linq;
using Sentry;

namespace SharpRaven
{
    public class RavenClient
    {
        public IDictionary<string, string> Tags { get; } = new Dictionary<string, string>();

        public RavenClient(string dsn)
        {
            SentrySdk.Init(dsn);
        }

        public string Capture(Data.SentryEvent sentryEvent)
        {
            var sent = sentryEvent.Exception != null
                ? new SentryEvent(sentryEvent.Exception)
                : new SentryEvent { Message = sentryEvent.Message };
            foreach (var tag in Tags.Concat(sentryEvent.Tags))
            {
                sent.SetTag(tag.Key, tag.Value ?? string.Empty);
            }

            return SentrySdk.CaptureEvent(sent).ToString();
        }

        public void AddTrail(Data.Breadcrumb breadcrumb)
        {
            SentrySdk.AddBreadcrumb(breadcrumb.Message);
        }
    }
}
