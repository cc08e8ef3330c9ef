/*
 * Carries one action as the page posts it in JSON. IsValidRequest checks only the fields needed to
 * fetch, edit and acknowledge the document.
 */
using System;

namespace SEA.App.Models
{
    public class ActionRequest
    {
        public Guid SessionGuid { get; set; }
        public string OriginalAssetFilePid { get; set; }
        public string Name { get; set; }
        public string DownloadUrl { get; set; }
        public string EditUrl { get; set; }
        public string AckUrl { get; set; }
        public long Timestamp { get; set; }
        public long Ttl { get; set; }
        public string OrgId { get; set; }
        public string UserId { get; set; }
        public string LocalFilePath { get; set; }
        public string LocalFileName { get; set; }

        public bool IsValidRequest()
        {
            // OrgId, UserId, Timestamp and Ttl are not checked. Example: an AckUrl of "ack" is
            // relative, so it fails and the whole request is invalid.
            return SessionGuid != Guid.Empty && !string.IsNullOrEmpty(Name)
                   && IsHttpUrl(DownloadUrl) && IsHttpUrl(EditUrl) && IsHttpUrl(AckUrl);
        }

        private static bool IsHttpUrl(string url)
        {
            // Only absolute http and https URLs pass; null, empty or any other scheme gives false.
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
