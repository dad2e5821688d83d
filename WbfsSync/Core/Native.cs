using System;
using System.Runtime.InteropServices;

namespace WbfsSync.Core {
	/// <summary>
	/// Windows calls of the program: device messages, file deletion and icon resources.
	/// </summary>
	public static class Native {
		public const int RT_ICON = 3;
		public const int RT_GROUP_ICON = 14;

		private const int WM_DEVICECHANGE = 0x219;
		private const long DBT_DEVICEARRIVAL = 0x8000;
		private const long DBT_DEVICEREMOVECOMPLETE = 0x8004;

		/// <summary>
		/// Callback of EnumResourceNames; lParam is the object given to it.
		/// </summary>
		public delegate bool EnumResNameProc(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, object lParam);

		private delegate bool EnumResNameProcNative(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam);

		/// <summary>
		/// Determines if a window message tells of a device that arrived or was removed.
		/// </summary>
		public static bool IsDeviceEvent(int msg, long wParam) {
			return msg == WM_DEVICECHANGE && (wParam == DBT_DEVICEARRIVAL || wParam == DBT_DEVICEREMOVECOMPLETE);
		}

		/// <summary>
		/// Enumerates the resources of a type; the managed lParam reaches the callback through a
		/// closure, as LPARAM cannot carry it.
		/// </summary>
		public static bool EnumResourceNames(IntPtr hModule, IntPtr type, EnumResNameProc callback, object lParam) {
			return EnumResourceNamesW(hModule, type, (m, t, n, p) => callback(m, t, n, lParam), IntPtr.Zero);
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool DeleteFile(string fileName);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr LoadLibraryEx(string fileName, IntPtr hFile, uint flags);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool FreeLibrary(IntPtr hModule);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool EnumResourceNamesW(IntPtr hModule, IntPtr type, EnumResNameProcNative callback, IntPtr lParam);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr FindResourceEx(IntPtr hModule, IntPtr type, IntPtr name, ushort language);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern uint SizeofResource(IntPtr hModule, IntPtr hResInfo);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);

		[DllImport("kernel32.dll")]
		public static extern IntPtr LockResource(IntPtr hResData);
	}
}
