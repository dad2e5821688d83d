using System.ComponentModel;
using WBFSe3.IO;

namespace WbfsSync.Core {
	/// <summary>
	/// Provides the texts the program shows for drives, sizes and errors.
	/// </summary>
	public static class Language {
		/// <summary>
		/// Caption of a drive as Explorer writes it: its label, or its kind when it has none, then
		/// its letter, e.g. "Games (E:)". A FAT drive marked to hold WBFS files says so.
		/// </summary>
		public static string GetDriveString(WbfsDriveInfo drive) {
			if(drive == null) return string.Empty;
			string name = drive.Label;
			if(string.IsNullOrEmpty(name))
				name = drive.IsWbfs ? "WBFS Drive" : drive.IsCd ? "DVD Drive" : drive.IsFixed ? "Local Disk" : "Removable Disk";
			return string.Format(drive.IsFatWbfs ? "{0} ({1}) FAT-WBFS" : "{0} ({1})", name, drive.Name.Substring(0, 2));
		}

		/// <summary>
		/// Writes a size in bytes with binary units: "512 bytes", "1.5 KiB", "4.38 GiB".
		/// </summary>
		public static string FormatSizeEbi(long bytes) {
			if(bytes < 1024) return bytes + " bytes";
			if(bytes < 1024 * 1024) return string.Format("{0:0.##} KiB", bytes / 1024.0);
			if(bytes < 1024 * 1024 * 1024) return string.Format("{0:0.##} MiB", bytes / 1048576.0);
			return string.Format("{0:0.##} GiB", bytes / 1073741824.0);
		}

		/// <summary>
		/// The system's text for a Windows error code.
		/// </summary>
		public static string GetErrorString(int win32Error) {
			return new Win32Exception(win32Error).Message;
		}
	}
}
