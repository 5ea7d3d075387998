namespace RalviTix.Services
{
    /// <summary>
    /// Result of comparing a drive's firmware revision against the manifest.
    /// </summary>
    public enum FirmwareCheckStatus
    {
        /// <summary>Local version matches the latest release.</summary>
        UpToDate = 0,

        /// <summary>Local version is older than the latest release in the same series.</summary>
        UpdateAvailable = 1,

        /// <summary>Local version is newer than anything in the manifest.</summary>
        AheadOfManifest = 2,

        /// <summary>Drive does not appear in the manifest, so no comparison is possible.</summary>
        DriveNotInManifest = 3,

        /// <summary>No manifest available.</summary>
        ManifestUnavailable = 4,

        /// <summary>Device firmware string could not be parsed.</summary>
        UnknownVersion = 5
    }
}
