/*
 * Carries one document between download, upload and acknowledgement. SessionId names its local
 * folder and lets a newer queued upload replace an older one.
 */
using System;

namespace SEA.App.Models
{
    public class LannoliaAsset
    {
        public Guid SessionId { get; set; }
        public string DownloadUrl { get; set; }
        public string UploadUrl { get; set; }
        public string AckUrl { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string MetadataName { get; set; }
    }
}
