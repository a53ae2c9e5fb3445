/*
 * These are plain data holders describing a release version and the packages it contains, with no
 * validation or behavior.
 */
using System;
using System.Collections.Generic;

namespace QuantumUpdateManager.Models
{
    public class VersionInfo
    {
        public string Version { get; set; }
        public DateTime ReleaseDate { get; set; }
        /// <summary>
        /// This list starts empty rather than null, so callers can add packages without a null
        /// check.
        /// </summary>
        public List<PackageInfo> Packages { get; set; } = new List<PackageInfo>();
        public bool IsCritical { get; set; }
        public string ReleaseNotes { get; set; }
    }

    public class PackageInfo
    {
        public string ServiceName { get; set; }
        public string FileName { get; set; }
        public string DownloadUrl { get; set; }
        public DateTime LastModified { get; set; }
        public long FileSize { get; set; }
        public string MD5Hash { get; set; }
    }
}
