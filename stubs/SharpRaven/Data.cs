// Stand-in for SharpRaven.Data's SentryEvent and Breadcrumb (SharpRaven is not served by NuGet): only the
// members Lannolia Edit calls; RavenClient hands them on to the Sentry package.
using System;
using System.Collections.Generic;

namespace SharpRaven.Data
{
    public class SentryEvent
    {
        public Exception Exception { get; }
        public string Message { get; }
        public IDictionary<string, string> Tags { get; } = new Dictionary<string, string>();

        public SentryEvent(Exception exception)
        {
            Exception = exception;
        }

        public SentryEvent(string message)
        {
            Message = message;
        }
    }

    public class Breadcrumb
    {
        public string Message { get; }

        public Breadcrumb(string message)
        {
            Message = message;
        }
    }
}
