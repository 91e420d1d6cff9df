/*
 * Plain data carriers for a generic success/message/payload reply, the outcome of an update check,
 * and a published version's metadata. The strings in ApiResponse and VersionInfo default to "" and
 * PackageType defaults to "zip", so these start non-null. UpdateCheckResult sets no defaults.
 */
using System;

namespace TalraNix.Shared.Models
{
    public class ApiResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public object Data { get; set; }
    }

    public class UpdateCheckResult
    {
        public bool HasUpdate { get; set; }
        public string RemoteVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string UpdateDescription { get; set; }
        public long PackageSize { get; set; }
    }

    public class VersionInfo
    {
        public string Version { get; set; } = "";
        public string ReleaseDate { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string PackageType { get; set; } = "zip";
    }
}
