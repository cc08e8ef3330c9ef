/*
 * Shared static helpers: a file lock test, Sentry events tagged with org and user ids, one
 * process-wide Sentry client built from resources, and Unix epoch utilities.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SEA.App.Services;
using SharpRaven;
using SharpRaven.Data;

namespace SEA.App
{
    public class Helpers
    {
        /// <summary>
        /// Opens the file for exclusive read-write and closes it at once. The result is true only
        /// when the open fails with one specific HResult; a missing file or any other error gives
        /// false.
        /// </summary>
        public static bool CheckFileIsInUse(string filePath)
        {
            bool fileLocked = false;
            try
            {
                using (File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                { }
            }
            catch (Exception exception)
            {
                if (exception.HResult == -2147024864)
                    fileLocked = true;
            }

            return fileLocked;
        }
    
        public static SentryEvent WrapException(Exception exc, string requestOrgId, string requestUserId)
        {
            var sentryEvent = new SentryEvent(exc);
            sentryEvent.Tags.Add("orgId", requestOrgId);
            sentryEvent.Tags.Add("usrId", requestUserId);
            return sentryEvent;
        }

        public static RavenClient SentryClient;

        /// <summary>
        /// Runs before first use of any Helpers member, so SentryClient is ready with its
        /// environment tag.
        /// </summary>
        static Helpers()
        {
            SentryClient = new RavenClient(Properties.Resources.SentryUrl);
            SentryClient.Tags.Add(new KeyValuePair<string, string>("env", Properties.Resources.Environment));
        }
        
        internal static class TimeUtils
        {
            private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            /// <summary>
            /// The cast truncates toward zero: 59.9 seconds after the epoch gives 59.
            /// </summary>
            public static long GetCurrentUnixTimestamp()
            {
                return (long) (DateTime.UtcNow.Subtract(Epoch)).TotalSeconds;
            }

            public static DateTime EpochDateTime
            {
                get { return Epoch; }
            }
        }
    }
}
