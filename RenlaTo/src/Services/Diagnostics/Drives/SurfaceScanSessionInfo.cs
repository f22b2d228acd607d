namespace RenlaTo.Services.Diagnostics.Drives
{
    /// <summary>
    /// Snapshot of a surface scan target at the moment the scan is started.
    /// </summary>
    public sealed class SurfaceScanSessionInfo
    {
        /// <summary>
        /// Both values are fixed here and cannot change for the rest of the session.
        /// </summary>
        public SurfaceScanSessionInfo(DriveDeviceInfo drive, long totalBytes)
        {
            Drive = drive;
            TotalBytes = totalBytes;
        }

        public DriveDeviceInfo Drive { get; }

        public long TotalBytes { get; }
    }
}
