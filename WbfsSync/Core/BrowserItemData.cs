using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using WBFSe3.IO;

namespace WbfsSync.Core {
	/// <summary>
	/// An item of the file browser: a folder, drive, game, shortcut or other file, with the name,
	/// type, size and icon the views show. The icon has the size of the current browser mode.
	/// </summary>
	public class BrowserItemData : INotifyPropertyChanged {
		/// <summary>
		/// The item: a DirectoryInfo, WbfsDriveInfo, WbfsFileInfo or FileInfo.
		/// </summary>
		public object obj;

		/// <summary>
		/// The target path of a shortcut.
		/// </summary>
		public object meta;

		public bool IsFolder { get; private set; }
		public bool IsDrive { get; private set; }
		public bool IsGame { get; private set; }
		public bool IsShortcut { get; private set; }
		public bool IsShortcutDir { get; private set; }

		public string Type { get; private set; }
		public string Size { get; private set; }
		public ImageSource Icon { get; private set; }
		public int IconSize { get; private set; }

		private readonly Dispatcher dispatcher;
		private readonly string name;

		public event PropertyChangedEventHandler PropertyChanged;

		private BrowserItemData(object item, string name, Dispatcher dispatcher) {
			obj = item;
			this.name = name;
			this.dispatcher = dispatcher;
			IconSize = Config.IconSizes[(int)Config.BrowserMode];
		}

		public BrowserItemData(WbfsFileInfo game, Dispatcher dispatcher)
			: this(game, game.Name, dispatcher) {
			IsGame = true;
			Type = game.Code;
			Size = Language.FormatSizeEbi(game.Size);
			// Only the extension is read: the game gets the icon of its format's file type.
			Icon = Extensions.GetFileIcon(new FileInfo("game" + game.Format.Extension), IconSize);
		}

		public BrowserItemData(DirectoryInfo folder, Dispatcher dispatcher)
			: this(folder, folder.Name, dispatcher) {
			IsFolder = true;
			Type = "Folder";
			Icon = folder.GetFolderIcon(IconSize);
		}

		public BrowserItemData(WbfsDriveInfo drive, Dispatcher dispatcher)
			: this(drive, null, dispatcher) {
			IsDrive = true;
			Type = "Drive";
			if(drive.IsReady) Size = Language.FormatSizeEbi(drive.Free) + " free of " + Language.FormatSizeEbi(drive.Size);
			Icon = Extensions.GetDriveIcon(drive, IconSize);
		}

		public BrowserItemData(FileInfo file, Dispatcher dispatcher)
			: this(file, file.Name, dispatcher) {
			Type = Extensions.GetExtensionName(file.Extension);
			Size = Language.FormatSizeEbi(file.Length);
			Icon = Extensions.GetFileIcon(file, IconSize);
		}

		/// <summary>
		/// A shortcut (.lnk or .url) to targetPath; a folder target opens as a folder.
		/// </summary>
		public BrowserItemData(FileInfo file, string targetPath, string iconLocation, Dispatcher dispatcher)
			: this(file, Path.GetFileNameWithoutExtension(file.Name), dispatcher) {
			IsShortcut = true;
			IsShortcutDir = Directory.Exists(targetPath);
			meta = targetPath;
			Type = "Shortcut";
			ImageSource icon = IsShortcutDir ? new DirectoryInfo(targetPath).GetFolderIcon(IconSize) : Extensions.ParseIcon(iconLocation, IconSize);
			// The shortcut arrow is drawn over the target's icon.
			DrawingGroup group = new DrawingGroup();
			group.Children.Add(new ImageDrawing(icon, new Rect(0, 0, IconSize, IconSize)));
			group.Children.Add(new ImageDrawing(Extensions.GetShortcutOverlay(IconSize), new Rect(0, 0, IconSize, IconSize)));
			Icon = new DrawingImage(group);
		}

		/// <summary>
		/// A drive's name is read anew each time, so it follows its label and FAT-WBFS mark.
		/// </summary>
		public string Name {
			get { return IsDrive ? Language.GetDriveString(obj as WbfsDriveInfo) : name; }
		}

		/// <summary>
		/// Tells the views that a property changed, on the thread of the list.
		/// </summary>
		public void Update(string propertyName) {
			dispatcher.BeginInvoke(new PropertyChangedEventHandler((s, e) => {
				if(PropertyChanged != null) PropertyChanged(s, e);
			}), this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
