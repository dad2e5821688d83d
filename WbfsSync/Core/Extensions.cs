using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Microsoft.Win32;
using WBFSe3.IO;

namespace WbfsSync.Core {
	/// <summary>
	/// Provides static methods and extensions for informaiton found local computer, such as icons.
	/// </summary>
	public static class Extensions {
		public static readonly IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
		private static ImageSource[] ShortcutFrames = null;
		private static ImageSource[] FolderFrames  = null;
		private static ImageSource[] FileFrames    = null;

		/// <summary>
		/// Determines if the desired file system object is a .lnk file.
		/// </summary>
		public static bool IsLnk(this FileInfo fi) {
			return string.Compare(fi.Extension, ".lnk", true) == 0;
		}

		/// <summary>
		/// Determines if the desired file system object is a .url file.
		/// </summary>
		public static bool IsURL(this FileInfo fi) {
			return string.Compare(fi.Extension, ".url", true) == 0;
		}

		/// <summary>
		/// Parses the registry for a file extensions name.
		/// </summary>
		public static string GetExtensionName(string extension) {
			if(string.IsNullOrEmpty(extension)) return "File";
			try {
				// The extension key's default value names a class key, and that key's own default
				// value is the display name.
				RegistryKey k = Registry.ClassesRoot.OpenSubKey(extension);
				if(k != null) {
					string ext_f = k.GetValue(null) as string;
					if(!string.IsNullOrEmpty(ext_f)) {
						k = Registry.ClassesRoot.OpenSubKey(ext_f);
						// A class key without a default value gives the fallback text below.
						string name = k != null ? k.GetValue(null) as string : null;
						if(!string.IsNullOrEmpty(name)) return name;
					}
				}
				// Fallback, e.g. ".iso" gives "ISO File"; any exception gives an empty string.
				return extension.Substring(1).ToUpper() + " File";
			}
			catch { return string.Empty; }
		}

		/// <summary>
		/// Retrieves the path from the specified shortcut file and the shortcut icon.
		/// </summary>
		/// <param name="fi">Desired shortcut ('.lnk') file that contains the desired path.</param>
		/// <param name="path">Path found from the shortcut file.</param>
		/// <param name="icon">Path of the icon to be found.</param>
		public static bool GetShortcutPath(this FileInfo fi, out string path, out string icon) {
			try {
				IWshRuntimeLibrary.IWshShortcut sc = shell.CreateShortcut(fi.FullName);
				path = sc.TargetPath;
				icon = sc.IconLocation;
				// An IconLocation starting with ',' has an index but no file, so the target itself
				// becomes the icon source.
				if(string.IsNullOrEmpty(icon) || icon.StartsWith(",")) icon = path;
				return true;
			}
			catch { path = fi.FullName; icon = fi.FullName; return false; }
		}

		/// <summary>
		/// Retrieves the path from the specified URL file and the URL icon.
		/// </summary>
		/// <param name="fi">Desired URL ('.URL') file that contains the desired path.</param>
		/// <param name="path">Path found from the shortcut file.</param>
		/// <param name="icon">Path of the icon to be found.</param>
		public static bool GetURLPath(this FileInfo fi, out string path, out string icon) {
			path = string.Empty;
			icon = string.Empty;

			// Read errors propagate to the caller; once the file is read the method always returns
			// true.
			string[] lines = File.ReadAllLines(fi.FullName);
			foreach(string line in lines) {
				// IconFile is inserted in front and IconIndex appended after a comma, so the
				// result is "file,index" whatever the line order: "IconIndex=3" then
				// "IconFile=a.ico" gives "a.ico,3".
				if(line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase)) path = line.Substring(4);
				else if(line.StartsWith("IconFile=", StringComparison.OrdinalIgnoreCase)) icon = icon.Insert(0, line.Substring(9));
				else if(line.StartsWith("IconIndex=", StringComparison.OrdinalIgnoreCase)) icon = icon.Insert(icon.Length, "," + line.Substring(10));
			}

			if(string.IsNullOrEmpty(icon)) icon = path;
			return true;
		}

		/// <summary>
		/// Gets the icon for the desired folder.
		/// </summary>
		/// <param name="di">Desired DirectoryInfo to pull an Icon from.</param>
		/// <param name="size">Size of icon. 16x16, 24x24, 32x32, 48x48, 96x96, 256x256</param>
		public static ImageSource GetFolderIcon(this DirectoryInfo di, int size) {
			ImageSource[] frames = null;

			string desktopini = Path.Combine(di.FullName, "desktop.ini");
			if(!Config.DisableFolderIconLoading && File.Exists(desktopini)) {
				try {
					string iconFilepath = null;
					int iconIndex = 0;
					string[] lines = File.ReadAllLines(desktopini);
					foreach(string ln in lines) {
						// Keys are case-sensitive here, unlike the .url parser. A missing IconFile
						// or non-numeric IconIndex throws, and the catch falls back to the stock
						// folder frames.
						if(ln.StartsWith("IconFile=")) iconFilepath = ln.Substring(9);
						else if(ln.StartsWith("IconIndex=")) iconIndex = int.Parse(ln.Substring(10));
					}
					if(!Path.IsPathRooted(iconFilepath)) iconFilepath = Path.Combine(di.FullName, iconFilepath);

					// Only .ico, .exe and .dll sources are read; any other extension leaves frames
					// null.
					if(iconFilepath.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)) {
						frames = LoadFrames(iconFilepath);
					}
					else if(iconFilepath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || iconFilepath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) {
						frames = LoadFrames(GetIconFromModule(iconFilepath, iconIndex));
					}
				}
				catch { frames = null; }
			}

			if(frames == null) {
				if(FolderFrames == null) FolderFrames = LoadFrames("pack://application:,,/Icons/Browser/icon_folder/");
				frames = FolderFrames;
			}

			return SelectIcon(frames, size);
		}

		/// <summary>
		/// Gets the icon for the desired file.
		/// </summary>
		/// <param name="fi">Desired FileInfo to pull an Icon from.</param>
		/// <param name="size">Size of icon. 16x16, 24x24, 32x32, 48x48, 96x96, 256x256</param>
		public static ImageSource GetFileIcon(FileInfo fi, int size) {
			ImageSource[] frames = null;
			if(!Config.DisableFileIconLoading && !string.IsNullOrEmpty(fi.Extension)) {
				try {
					string iconPath = null;
					int iconIndex = 0;
					// .exe files supply their own embedded icon; index 0 selects the first icon
					// group.
					if(fi.Extension.ToLower() == ".exe") {
						iconPath = fi.FullName;
					} else {
						// Extension key, then its class key, then DefaultIcon's "path,index"
						// value; any missing link falls back to the stock file frames.
						RegistryKey k = Registry.ClassesRoot.OpenSubKey(fi.Extension);
						if(k == null) goto RETURN;
						string ext_f = (string)k.GetValue(null);
						if(string.IsNullOrEmpty(ext_f)) goto RETURN;
						k = Registry.ClassesRoot.OpenSubKey(ext_f);
						if(k == null) goto RETURN;
						k = k.OpenSubKey("DefaultIcon");
						if(k == null) goto RETURN;
						string ext_d = (string)k.GetValue(null);

						// Quotes and one trailing backslash are stripped only when a comma is
						// present; "\"C:\x.dll\",-5" gives C:\x.dll with index -5, a resource ID.
						int comma_pos = ext_d.IndexOf(',');
						if(comma_pos < 0) iconPath = ext_d;
						else {
							iconPath  = ext_d.Substring(0, comma_pos);
							iconIndex = int.Parse(ext_d.Substring(comma_pos + 1));
							if(iconPath[0] == '\"') iconPath = iconPath.Remove(0, 1);
							if(iconPath[iconPath.Length - 1] == '\"') iconPath = iconPath.Remove(iconPath.Length - 1);
							if(iconPath[iconPath.Length - 1] == '\\') iconPath = iconPath.Remove(iconPath.Length - 1);
						}
					}
					if(iconPath.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)) {
						frames = LoadFrames(iconPath);
					} else if(iconPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || iconPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) {
						frames = LoadFrames(GetIconFromModule(iconPath, iconIndex));
					}
				} catch { frames = null; }
			}

			RETURN:
			if(frames == null) {
				if(FileFrames == null) FileFrames = LoadFrames("pack://application:,,/Icons/Browser/icon_file/");
				frames = FileFrames;
			}
			return SelectIcon(frames, size);
		}

		/// <summary>
		/// Gets the icon for the desired drive.
		/// </summary>
		/// <param name="drive">Desired WbfsDriveInfo to pull an Icon from.</param>
		/// <param name="size">Size of icon. 16x16, 24x24, 32x32, 48x48, 96x96, 256x256</param>
		public static ImageSource GetDriveIcon(WbfsDriveInfo drive, int size) {
			string path = "pack://application:,,/Icons/Browser/";
			ImageSource[] frames = null;
			// WBFS is tested first, so a WBFS disk gets the plain drive icon whatever its drive
			// type.
			if(drive.IsWbfs || drive.IsFatWbfs) path += "icon_drive/";
			else if(drive.IsCd) {
				if(drive.IsReady) path += "icon_dvd/";
				else path += "icon_dvddrive/";
			}
			else if(drive.IsFixed) {
				// The drive holding the Windows system directory gets its own icon; only the
				// system letter is uppercased before comparing.
				if(char.ToUpper(Environment.SystemDirectory[0]) == drive.Name[0]) path += "icon_wdrive/";
				else path += "icon_drive/";
			}
			else path += "icon_rdrive/";

			frames = LoadFrames(path);
			return SelectIcon(frames, size);
		}

		/// <summary>
		/// Get the 16x16 pack URI image source of the called folder.
		/// </summary>
		/// <param name="path">Folder path to get the miniature of.</param>
		public static ImageSource GetFolderMiniature(this string path) {
			string miniPath = "pack://application:,,/Icons/Links/";
			string miniFile = null;
			ImageSourceConverter isc = new ImageSourceConverter();
			path = path.ToLower();
			if(path == "%computer%\\") miniFile = "icon_comp.png";
			else if(path == "%desktop%\\") miniFile = "icon_desktop.png";
			else if(path == "%favorites%\\") miniFile = "icon_fav.png";
			else if(path == "%libraries%\\") miniFile = "icon_libs.png";
			else if(path == "%recent%\\") miniFile = "icon_recent.png";
			else if(path.EndsWith(":\\")) {
				WbfsDriveInfo wdi;
				// Skipping eleven characters drops the "%computer%\" prefix: "%computer%\c:\"
				// becomes "c:\", so drive paths must arrive in that form.
				WbfsDriveInfo.GetDrive(path.Substring(11), out wdi);
					 if(wdi.IsWbfs || wdi.IsFatWbfs) miniFile = "icon_drive.png";
				else if(wdi.IsCd) miniFile = "icon_cd.png";
				else if(wdi.IsFixed) {
					if(char.ToUpper(Environment.SystemDirectory[0]) == wdi.Name[0]) miniFile = "icon_win.png";
					else miniFile = "icon_drive.png";
				}
				else miniFile = "icon_removable.png";
			}
			if(miniFile == null) miniFile = "icon_folder.png";
			return isc.ConvertFromString(miniPath + miniFile) as ImageSource;
		}

		/// <summary>
		/// Gets the shortcut overlay five outlining as shortcut image.
		/// </summary>
		/// <param name="size">Size of icon. 16x16, 24x24, 32x32, 48x48, 96x96, 256x256</param>
		public static ImageSource GetShortcutOverlay(int size) {
			if(ShortcutFrames == null) ShortcutFrames = LoadFrames("pack://application:,,/Icons/Browser/icon_shortcut/");
			return SelectIcon(ShortcutFrames, size);
		}

		/// <summary>
		/// Trys to parse the composite string into an ICO file or a icon resource.
		/// </summary>
		/// <param name="composite">Composite string that contains the file name and resource ID.</param>
		/// <param name="size">Size of icon. 16x16, 24x24, 32x32, 48x48, 96x96, 256x256</param>
		public static ImageSource ParseIcon(string composite, int size) {
			ImageSource[] frames = null;
			if(!Config.DisableFileIconLoading) {
				try {
					string filename = null;
					int sourceIndex = 0;

					int comma_pos = composite.IndexOf(',');
					if(comma_pos < 0) filename = composite;
					else {
						filename = composite.Substring(0, comma_pos);
						sourceIndex = int.Parse(composite.Substring(comma_pos + 1));
						if(filename[0] == '\"') filename = filename.Remove(0, 1);
						if(filename[filename.Length - 1] == '\"') filename = filename.Remove(filename.Length - 1);
						if(filename[filename.Length - 1] == '\\') filename = filename.Remove(filename.Length - 1);
					}
					if(filename.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)) {
						frames = LoadFrames(filename);
					}
					else if(filename.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || filename.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) {
						frames = LoadFrames(GetIconFromModule(filename, sourceIndex));
					}
				}
				catch { frames = null; }
			}
			if(frames == null) {
				if(FileFrames == null) FileFrames = LoadFrames("pack://application:,,/Icons/Browser/icon_file/");
				frames = FileFrames;
			}
			return SelectIcon(frames, size);
		}

		/// <summary>
		/// Pulls an ImageSource from a Rez pack URI by requesting the file path after "pack://application:,,/"
		/// </summary>
		/// <param name="source">File after the pack path ex: "pack://application:,,/Icons/Locations/icon_bios"</param>
		public static ImageSource LoadImageLocal(this string source) {
			ImageSourceConverter isc = new ImageSourceConverter();
			return isc.ConvertFromString("pack://application:,,/" + source) as ImageSource;
		}

		/// <summary>
		/// Sorts frames in order of increasing frame width size.
		/// </summary>
		/// <param name="frame">Frame to be sorted.</param>
		private static int SizeOrderer(BitmapFrame frame) {
			return (int)frame.Width;
		}

		/// <summary>
		/// Loads the image source into a pseudo-icon format.
		/// </summary>
		/// <param name="source">Pack URI to load frames from or a file path if ending in ".ico".</param>
		private static ImageSource[] LoadFrames(string source) {
			// A trailing '/' marks a pack folder holding x16 to x256 PNGs, listed in increasing
			// size as SelectIcon requires.
			if(source.EndsWith("/")) {
				ImageSourceConverter isc = new ImageSourceConverter();
				return new ImageSource[6] {
					isc.ConvertFromString(source + "x16.png")  as ImageSource,
					isc.ConvertFromString(source + "x24.png")  as ImageSource,
					isc.ConvertFromString(source + "x32.png")  as ImageSource,
					isc.ConvertFromString(source + "x48.png")  as ImageSource,
					isc.ConvertFromString(source + "x96.png")  as ImageSource,
					isc.ConvertFromString(source + "x256.png") as ImageSource,
				};
			}
			// Otherwise an .ico path or URI; frames are sorted by width so SelectIcon can scan
			// upward.
			IconBitmapDecoder ibd = new IconBitmapDecoder(new Uri(source, UriKind.RelativeOrAbsolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
			return ibd.Frames.OrderBy(SizeOrderer).ToArray();
		}

		/// <summary>
		/// Loads a stream into a pseudo-icon of image sources.
		/// </summary>
		/// <param name="source">Data in the .ico format with bmp and png pngs inside.</param>
		private static BitmapFrame[] LoadFrames(Stream source) {
			IconBitmapDecoder ibd = new IconBitmapDecoder(source, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
			return ibd.Frames.OrderBy(SizeOrderer).ToArray();
		}

		/// <summary>
		/// Selects an icon that is the closest match to the size desired.
		/// </summary>
		/// <param name="frames">Pseudo-icon to search through sorted list of (use SizeOrderer).</param>
		/// <param name="size">Size of icon. 16x16, 24x24, 32x32, 48x48, 96x96, 256x256</param>
		private static ImageSource SelectIcon(ImageSource[] frames, int size) {
			// First frame at least as wide as requested, else the widest: with 16, 24, 32, 48, 96,
			// 256, size 40 gives 48 and size 300 gives 256. frames must be non-empty.
			for(int f = 0; f < frames.Length; ++f) {
				if(frames[f].Width >= size) return frames[f];
			}
			return frames[frames.Length - 1];
		}

		/// <summary>
		/// Loads a .ico file from the specified module (*.exe or .dll).
		/// </summary>
		/// <param name="sModule">The file location to load the icon from.</param>
		/// <param name="iconIndex">If positive, it is the index used from the module's icon array. If negative, it is the icon ID.</param>
		public static Stream GetIconFromModule(string sModule, int iconIndex) {
			IntPtr hModule = IntPtr.Zero;
			IntPtr hResInfo = IntPtr.Zero;
			IntPtr hResData = IntPtr.Zero;
			uint nBytes = 0;
			MemoryStream stream = null;

			try {
				// Loading as a data file maps the module for resource reads without running its
				// code.
				hModule = Native.LoadLibraryEx(sModule, IntPtr.Zero, 2u); //LOAD_LIBRARY_AS_DATAFILE
				if(hModule == IntPtr.Zero) return null;
				PtrReference refPtr = new PtrReference();

				// A non-negative index counts icon groups in enumeration order; a negative one is
				// the resource ID itself, so -5 means ID 5.
				if(iconIndex >= 0) {
					refPtr.p = new IntPtr(iconIndex);
					Native.EnumResourceNames(hModule, new IntPtr(Native.RT_GROUP_ICON), EnumerateIcons, refPtr);
					if(refPtr.p == IntPtr.Zero) goto END;
				} else {
					refPtr.p = new IntPtr(-iconIndex);
				}

				hResInfo = Native.FindResourceEx(hModule, new IntPtr(Native.RT_GROUP_ICON), refPtr.p, 1024);
				if(hResInfo == IntPtr.Zero) goto END;

				nBytes = Native.SizeofResource(hModule, hResInfo);
				hResData = Native.LoadResource(hModule, hResInfo);
				hResData = Native.LockResource(hResData);
				if(hResData == IntPtr.Zero) goto END;

				byte[] data = new byte[nBytes];
				Marshal.Copy(hResData, data, 0, (int)nBytes);
				// A group resource has a 6-byte header and 14-byte entries, like an .ico directory
				// but ending in a 2-byte resource ID instead of a 4-byte file offset.
				IconGroupHeader header = ParsePEIconHeader(data);

				stream = new MemoryStream();
				MemoryStream tmpStream = new MemoryStream();
				IEnumerable<IconDirEntry> entry = null;
				// Only the highest bit depth present is kept, trying 32, 24, 16 and 8 before
				// taking every entry.
				entry = header.Entries.Where(e => e.BitCount == 32);
				if(entry.Count() == 0) {
					entry = header.Entries.Where(e => e.BitCount == 24);
					if(entry.Count() == 0) {
						entry = header.Entries.Where(e => e.BitCount == 16);
						if(entry.Count() == 0) {
							entry = header.Entries.Where(e => e.BitCount == 8);
							if(entry.Count() == 0) {
								entry = header.Entries;
							}
						}
					}
				}

				// Rebuilds an .ico in memory: 6-byte header, one 16-byte directory entry per
				// image, then the image data in the same order.
				stream.Write(BitConverter.GetBytes((short)0), 0, 2); //Reserved
				stream.Write(BitConverter.GetBytes((short)1), 0, 2); //Type: icon
				stream.Write(BitConverter.GetBytes((short)entry.Count()), 0, 2);

				foreach(IconDirEntry icon in entry) {
					hResInfo = Native.FindResourceEx(hModule, new IntPtr(Native.RT_ICON), new IntPtr(icon.Id), 1024);
					hResData = Native.LoadResource(hModule, hResInfo);
					hResData = Native.LockResource(hResData);
					byte[] pe_icon = new byte[icon.NumBytes];
					Marshal.Copy(hResData, pe_icon, 0, icon.NumBytes);

					stream.WriteByte(icon.Width);
					stream.WriteByte(icon.Height);
					stream.WriteByte(icon.ColorCount);
					stream.WriteByte(icon.Reserved);
					stream.Write(BitConverter.GetBytes(icon.Planes), 0, 2);
					stream.Write(BitConverter.GetBytes(icon.BitCount), 0, 2);
					stream.Write(BitConverter.GetBytes(icon.NumBytes), 0, 4);
					// Offset = 6-byte header + 16 bytes per entry + image bytes already queued;
					// with three entries the first image starts at 54. Only the first four bytes
					// of the long sum are written, the low-order ones on little-endian hardware.
					stream.Write(BitConverter.GetBytes(6 + 16 * entry.Count() + tmpStream.Length), 0, 4);
					// Image data waits in tmpStream so the directory is complete before any image
					// bytes follow it.
					tmpStream.Write(pe_icon, 0, pe_icon.Length);
				}

				byte[] tmpByteA = new byte[tmpStream.Length];
				tmpStream.Seek(0, SeekOrigin.Begin);
				tmpStream.Read(tmpByteA, 0, tmpByteA.Length);
				tmpStream.Close();
				stream.Write(tmpByteA, 0, tmpByteA.Length);
				stream.Position = 0;
				tmpByteA = null;
			} catch { }
		END:
			if(hModule != IntPtr.Zero) Native.FreeLibrary(hModule);
			return stream;
		}

		/// <summary>
		/// Callback for EnumResourceNames that counts down to the requested icon group and stores its name.
		/// </summary>
		private static bool EnumerateIcons(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, object lParam) {
			PtrReference refPtr = lParam as PtrReference;
			// refPtr.p starts as the wanted index and drops by one per group; the group seen at
			// zero is stored and false stops enumeration, so index 2 picks the third group.
			if(refPtr.p == IntPtr.Zero) {
				refPtr.p = lpszName;
				return false;
			}
			refPtr.p = IntPtr.Subtract(refPtr.p, 1);
			return true;
		}

		/// <summary>
		/// Reads the icon group resource header and its entries.
		/// </summary>
		/// <param name="data">Raw data of the RT_GROUP_ICON resource.</param>
		private static IconGroupHeader ParsePEIconHeader(byte[] data) {
			IconGroupHeader header = new IconGroupHeader();
			header.Reserved = BitConverter.ToUInt16(data, 0);
			header.Type     = BitConverter.ToUInt16(data, 2);
			header.Count    = BitConverter.ToUInt16(data, 4);
			header.Entries  = new IconDirEntry[header.Count];
			for(int i = 0; i < header.Count; ++i) {
				// Entries follow the 6-byte header at 14 bytes each: entry 2 starts at 34, with
				// NumBytes at +8 and Id at +12.
				int offset = 6 + 14 * i;
				IconDirEntry entry = new IconDirEntry();
				entry.Width      = data[offset];
				entry.Height     = data[offset + 1];
				entry.ColorCount = data[offset + 2];
				entry.Reserved   = data[offset + 3];
				entry.Planes     = BitConverter.ToUInt16(data, offset + 4);
				entry.BitCount   = BitConverter.ToUInt16(data, offset + 6);
				entry.NumBytes   = BitConverter.ToInt32(data, offset + 8);
				entry.Id         = BitConverter.ToUInt16(data, offset + 12);
				header.Entries[i] = entry;
			}
			return header;
		}

		/// <summary>
		/// Used in conjuction with EnumResourceNames with the result being returned in PtrReference rather than a number.
		/// </summary>
		private class PtrReference {
			public IntPtr p;
		}

		/// <summary>
		/// Respresents the read of an Icon's resource file.
		/// </summary>
		private struct IconGroupHeader {
			public UInt16 Reserved;
			public UInt16 Type;
			public UInt16 Count;
			public IconDirEntry[] Entries;
		}

		/// <summary>
		/// Represents the struct of each icon's entry in the DLL/EXE's resource.
		/// </summary>
		private struct IconDirEntry {
			public byte Width;
			public byte Height;
			public byte ColorCount;
			public byte Reserved;
			public UInt16 Planes;
			public UInt16 BitCount;
			public Int32 NumBytes;
			public UInt16 Id;
		}

		/// <summary>
		/// bmp compression bit encoded flag bytes.
		/// </summary>
		private enum Compression : int {
			BI_RGB = 0,
			BI_RLE8 = 1,
			BI_RLE4 = 2,
			BI_BITFIELDS = 3,
			BI_JPEG = 4,
			BI_PNG = 5
		}
	}
}
