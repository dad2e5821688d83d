namespace WBFSe3
{
    #region Using directives

    using System;
    using System.Runtime.InteropServices;

    using WBFSe3.IO;

    #endregion Using directives

    /// <summary>
    /// Handles the volume arrival and removal messages (WM_DEVICECHANGE): it re-reads or drops
    /// the cached drive of each letter and raises DeviceInserted or DeviceRemoved with it.
    /// </summary>
    public static class HotSwap
    {
        private const int WM_DEVICECHANGE = 0x219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_VOLUME = 2;

        public static event DriveUpdatedDelegate DeviceInserted;
        public static event DriveUpdatedDelegate DeviceRemoved;

        /// <summary>
        /// lParam points to a DEV_BROADCAST_VOLUME: size, device type, reserved, then the mask
        /// of the drive letters (bit 0 is A).
        /// </summary>
        public static void HandleDeviceEvent(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            int ev = wParam.ToInt32();
            if (msg != WM_DEVICECHANGE || (ev != DBT_DEVICEARRIVAL && ev != DBT_DEVICEREMOVECOMPLETE)
                || lParam == IntPtr.Zero || Marshal.ReadInt32(lParam, 4) != DBT_DEVTYP_VOLUME)
                return;

            int mask = Marshal.ReadInt32(lParam, 12);
            for (int i = 0; i < 26; i++)
            {
                if ((mask & (1 << i)) == 0)
                    continue;
                char letter = (char)('A' + i);
                WbfsDriveInfo drive;
                WbfsError rc = WbfsDriveInfo.GetDrive(letter + ":\\", out drive);
                if (drive == null)
                    continue;
                if (ev == DBT_DEVICEARRIVAL)
                {
                    if (DeviceInserted != null)
                        DeviceInserted(drive, rc);
                }
                else
                {
                    // A drive that still answered is cached: drop it and release the device.
                    if (rc == WbfsError.Ok)
                    {
                        WbfsDriveInfo.InvalidateDrive(letter);
                        drive.Close();
                    }
                    if (DeviceRemoved != null)
                        DeviceRemoved(drive, rc);
                }
            }
        }
    }
}
