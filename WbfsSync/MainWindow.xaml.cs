/*
 * Runs the main browser window, which lists the computer's drives, the user's library folders or a
 * folder's games and files, and copies, moves, deletes, renames and formats them through WBFS
 * operations. Navigation funnels into LoadPath, which clears the list, records history and starts
 * a background load whose callback marshals each found item onto the UI thread. Commands are
 * enabled by CanExecute handlers that inspect the current selection and address bar. Cut and Copy
 * fill a shared clipboard that Paste consumes. Finished background operations reload the current
 * place so the list shows their result. Configuration is loaded before anything else and saved on
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Threading;
using WBFSe3;
using WBFSe3.Formats;
using WBFSe3.Wbfs;
using WBFSe3.IO;
using WbfsSync.Core;
using WbfsSync.Themes;
using WbfsSync.Controls;
using WbfsSync.Core.Operations;
using WbfsSync.Dialogs;

namespace WbfsSync
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only while the view selector popup is open; ViewSelectorChanged reads its chosen
        /// mode and then drops it.
        /// </summary>
        ViewSelector selector;
        /// <summary>
        /// Games taken by the last Cut or Copy; Paste sends them all, and a cut empties it
        /// afterwards.
        /// </summary>
        WbfsFileInfo[] clipboard;
        /// <summary>
        /// True when the clipboard came from Cut, so Paste moves instead of copying.
        /// </summary>
        bool cutClipboard;

        // Places shown in this session, as the address bar writes them, and the index of the
        // current one.
        List<string> history = new List<string>();
        /// <summary>
        /// -1 means nothing has been shown yet; AddHistory relies on it to skip comparing against
        /// an empty list.
        /// </summary>
        int historyIndex = -1;

        /// <summary>
        /// Filled one item at a time by FileLoaded on the UI thread and cleared by each LoadPath;
        /// the search filter is applied to its default view.
        /// </summary>
        ObservableCollection<BrowserItemData> browserCollection = new ObservableCollection<BrowserItemData>();
        public ObservableCollection<BrowserItemData> BrowserCollection { get { return browserCollection; } }

        public bool? IsFatWbfsSelected
        {
            get { return GetValue(IsFatWbfsSelectedProperty) as bool?; }
            set { SetValue(IsFatWbfsSelectedProperty, value); }
        }
        public static readonly DependencyProperty IsFatWbfsSelectedProperty =
            DependencyProperty.Register("IsFatWbfsSelected", typeof(bool?), typeof(MainWindow));

        /// <summary>
        /// Custom commands for the drive and library menus; the constructor binds each to its
        /// Execute and CanExecute handler.
        /// </summary>
        public static RoutedUICommand FormatCommand = new RoutedUICommand("Format", "Format", typeof(MainWindow));
        public static RoutedUICommand SetWbfsCommand = new RoutedUICommand("SetWbfs", "SetWbfs", typeof(MainWindow));
        public static RoutedUICommand NewLibraryCommand = new RoutedUICommand("NewLibrary", "NewLibrary", typeof(MainWindow));
        public static RoutedUICommand RemoveLibraryCommand = new RoutedUICommand("RemoveLibrary", "RemoveLibrary", typeof(MainWindow));

        public MainWindow()
        {
            InitializeComponent();
            Focus();

            // Menu items get their commands only after these bindings exist, so the window answers
            // their CanExecute queries.
            CommandBindings.Add(new CommandBinding(
                FormatCommand, Format, CanFormat));
            CommandBindings.Add(new CommandBinding(
                SetWbfsCommand, SetWbfs, CanSetWbfs));

            CommandBindings.Add(new CommandBinding(
                NewLibraryCommand, NewLibrary, CanNewLibrary));
            CommandBindings.Add(new CommandBinding(
                RemoveLibraryCommand, RemoveLibrary, CanRemoveLibrary));

            menuFormat.Command = FormatCommand;
            menuFatWbfs.Command = SetWbfsCommand;
            menuNewLibrary.Command = NewLibraryCommand;
            menuRemoveLibrary.Command = RemoveLibraryCommand;

            // Built-in formats must be loaded before they are listed for the Paste As menu;
            // formats with an empty extension get no entry.
            WbfsLoader.LoadBuiltIn();
            foreach (WbfsFormat format in WbfsLoader.GetLoadedFormats())
            {
                // Each entry reuses the Paste command, so it shares CanPaste and the Paste
                // handler, which copies in the format the entry carries.
                if(format.Extension != string.Empty) pasteAsMenu.Items.Add(
                    new MenuItem { Header = format.Name, Command = ApplicationCommands.Paste, CommandParameter = format });
            }

            // Drive insertion and removal raised by HotSwap add or remove quick links; the events
            // reach HotSwap through the window hook set in OnSourceInitialized.
            HotSwap.DeviceInserted += AddDevice;
            HotSwap.DeviceRemoved += RemoveDevice;

            navigationForward.Click += NavigateForward;
            navigationBackward.Click += NavigateBackward;
            // Typing a place in the address bar and changing the search text both act at once,
            // through LoadPath and SetSearchQuery.
            addressBar.PathChanged += LoadPath;
            searchBar.SearchQueryChanged += SetSearchQuery;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // Starts as '?' so that an exception thrown before the drive loop runs still names
            // something in the error dialog; afterwards it holds the letter being probed.
            char letter = '?';
            base.OnSourceInitialized(e);

            // we need to load preferences first to get localisation data.
            Config.Load();

            // The window handle exists only from this point on, so the message hook that feeds
            // device events to HotSwap can be attached here and not in the constructor.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);

            // add extended glass effects
            NativeLayout.RemoveIcon(this);
            // The glass area follows the menu grid's margin so it covers the menu strip.
            NativeLayout.ExtendGlass(this, menuGrid.Margin);

            WbfsDriveInfo drive;
            try
            {
                // Probes every letter A to Z; a letter whose GetDrive fails is skipped quietly,
                // while an exception shows the dialog and closes the window.
                for (letter = 'A'; letter <= 'Z'; letter++)
                {
                    if (WbfsDriveInfo.GetDrive(letter + ":\\", out drive) == WbfsError.OK)
                        AddDevice(drive, WbfsError.OK);
                }
            }
            catch (Exception ex)
            {
                DialogException dialog = new DialogException(ex, "Drive " + letter);
                dialog.ShowDialog();
                Close();
                return;
            }

            try
            {
                // Any failure while adding a library link also closes the window, since the dialog
                // gets no drive to name.
                foreach (string library in Config.Libraries)
                {
                    AddLibraryLink(library);
                }
            }
            catch (Exception ex)
            {
                DialogException dialog = new DialogException(ex, string.Empty);
                dialog.ShowDialog();
                Close();
                return;
            }

            // The saved mode is applied before the first listing so items appear in the right
            // layout.
            SetBrowserMode(Config.BrowserMode);

            // The first place shown is the computer view, which also becomes the first history
            // entry.
            addressBar.SetPath("%computer%");
            LoadPath(addressBar.Path);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Saves settings, including the browser mode and library list changed during the
            // session.
            Config.Save();
            base.OnClosing(e);
        }

        /// <summary>
        /// Forwards device messages to HotSwap, which may set handled; every other message passes
        /// through untouched, and the return value is always zero.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (Native.IsDeviceEvent(msg, wParam.ToInt64()))
                HotSwap.HandleDeviceEvent(hwnd, msg, wParam, lParam, ref handled);

            return IntPtr.Zero;
        }

        /// <summary>
        /// Every navigation ends here: it stops any folder still loading, empties the list and
        /// records the address bar's path, not the argument, in the history, so callers set the bar
        /// first.
        /// </summary>
        private void LoadPath(string path)
        {
            FileOp.StopLoadingFolder();
            browserCollection.Clear();
            AddHistory(addressBar.Path);

            // After expansion a place still holding a placeholder is virtual: %computer% lists
            // drives and %libraries% lists library folders; any other such place leaves the list
            // empty and loads nothing.
            path = EnvVars.Expand(path);

            if (EnvVars.HasVar(path))
            {
                if (path.StartsWith("%computer%", StringComparison.CurrentCultureIgnoreCase))
                {
                    FileOp.LoadComputer(FileLoadedAsync);
                    return;
                }

                if (path.StartsWith("%libraries%", StringComparison.CurrentCultureIgnoreCase))
                {
                    FileOp.BeginLoadingLibraries(FileLoadedAsync);
                    return;
                }
            }
            else
            {
                // A relative path is resolved against the current directory before loading.
                if (!Path.IsPathRooted(path)) path = Path.GetFullPath(path);
                FileOp.BeginLoadingFolder(path, FileLoadedAsync);
                return;
            }
        }

        /// <summary>
        /// Chooses where Paste writes: a folder or drive when the command came from the list item
        /// that is the only selection, otherwise the place in the address bar after expansion.
        /// </summary>
        private string GetPasteFolder(object source)
        {
            string folder = null;

            // A right click on a different item than the selected one, or a multiple selection,
            // falls back to the current place.
            if (source is ListViewItem &&
                fileBrowser.SelectedItems.Count == 1 && (source as ListViewItem).IsSelected)
            {
                BrowserItemData browserItem = fileBrowser.SelectedItem as BrowserItemData;
                
                if (browserItem.IsFolder || browserItem.IsDrive)
                {
                    folder = (browserItem.obj as FileSystemInfo).FullName;
                }              
            }

            if (folder == null)
            {
                folder = EnvVars.Expand(addressBar.Path);
            }

            return folder;
        }

        #region Media device events

        /// <summary>
        /// Drives that are not ready get no link. The link's Name holds the drive letter so
        /// RemoveDevice can find it again.
        /// </summary>
        private void AddDevice(WbfsDriveInfo drive, WbfsError error)
        {
            if (drive.IsReady)
            {
                QuickLink link = new QuickLink();
                link.Text = Core.Language.GetDriveString(drive);
                link.Link = "%computer%\\" + drive.Name;
                link.Icon = link.Link.GetFolderMiniature();
                link.Level = 10;
                link.Name = drive.Name[0].ToString();
                quickComputer.Items.Add(link);

                // When the computer view is open it is reloaded so the new drive shows up.
                if (addressBar.Path.ToLower() == "%computer%\\")
                {
                    LoadPath(addressBar.Path);
                }
            }
        }

        private void RemoveDevice(WbfsDriveInfo drive, WbfsError error)
        {
            // Removes every quick link whose letter matches the removed drive.
            for (int i = 0; i < quickComputer.Items.Count; i++)
            {
                if ((quickComputer.Items[i] as QuickLink).Name == drive.Name[0].ToString())
                {
                    quickComputer.Items.RemoveAt(i);
                }
            }

            // The computer view is refreshed; a view inside the removed drive returns to
            // %computer%, since its files are gone.
            if (addressBar.Path.ToLower() == "%computer%\\")
            {
                LoadPath(addressBar.Path);
            }
            else if (addressBar.Path.StartsWith("%computer%\\" + drive.Name, StringComparison.CurrentCultureIgnoreCase))
            {
                addressBar.SetPath("%computer%");
                LoadPath(addressBar.Path);
            }
        }

        #endregion

        #region Routing events

        /// <summary>
        /// Shows only the items whose name holds the search text, ignoring case; an empty text
        /// shows them all. The filter stays on the list, so later listings are filtered too.
        /// </summary>
        private void SetSearchQuery(object sender, EventArgs e)
        {
            string query = searchBar.Text;
            // For example the text "mar" keeps an item named "Mario Kart" and drops "Zelda", since
            // IndexOf returns -1 for it.
            System.Windows.Data.CollectionViewSource.GetDefaultView(browserCollection).Filter = query.Length == 0 ? null :
                new Predicate<object>(o => (o as BrowserItemData).Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /// <summary>
        /// Records the place shown unless it is the current one. A new place drops those ahead of
        /// the current one, as a browser does.
        /// </summary>
        private void AddHistory(string place)
        {
            // Compares ignoring case, so "%Computer%" and "%computer%" count as the same place.
            if (historyIndex < 0 || string.Compare(history[historyIndex], place, StringComparison.CurrentCultureIgnoreCase) != 0)
            {
                // With history [A, B, C] at index 0, showing D removes B and C, then adds D at
                // index 1, leaving back enabled and forward disabled. On the first call the index
                // is -1 and the range removed is empty.
                history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
                history.Add(place);
                historyIndex++;
            }
            navigationBackward.IsEnabled = historyIndex > 0;
            navigationForward.IsEnabled = historyIndex < history.Count - 1;
        }

        /// <summary>
        /// Both history buttons check bounds again, since Back can also arrive through the command.
        /// </summary>
        private void NavigateBackward(object sender, RoutedEventArgs e)
        {
            if (historyIndex > 0)
                NavigateHistory(historyIndex - 1);
        }

        private void NavigateForward(object sender, RoutedEventArgs e)
        {
            if (historyIndex < history.Count - 1)
                NavigateHistory(historyIndex + 1);
        }

        /// <summary>
        /// Shows a place of the history; LoadPath finds it current and records nothing.
        /// </summary>
        private void NavigateHistory(int index)
        {
            // The index moves before loading so AddHistory finds the place current and keeps the
            // entries ahead of it.
            historyIndex = index;
            addressBar.SetPath(history[index]);
            LoadPath(addressBar.Path);
        }

        private void ConfigClick(object sender, RoutedEventArgs e)
        {
        }

        private void HelpClick(object sender, RoutedEventArgs e)
        {
            Process.Start("http://wbfssync.example/documentation");
        }

        private void DonateClick(object sender, RoutedEventArgs e)
        {
            Process.Start("http://wbfssync.example/");
        }

        private void CycleModeClick(object sender, RoutedEventArgs e)
        {
            // The mode button doubles as a split button: its rightmost 19 pixels open the
            // selector, the rest cycles modes.
            FrameworkElement frame = sender as FrameworkElement;
            Point mousePoint = Mouse.GetPosition(frame);

            // determine if the mouse clicked at drop button
            if (mousePoint.X >= frame.ActualWidth - 19)
            {
                selector = new ViewSelector();
                selector.SelectedModeChanged += ViewSelectorChanged;

                selector.WindowStartupLocation = WindowStartupLocation.Manual;
                // The popup is centred vertically on the pointer but kept below the screen top,
                // and shifted left so it stays within the primary screen width.
                mousePoint = PointToScreen(Mouse.GetPosition(this));
                selector.Top = Math.Max(0, mousePoint.Y - (selector.Height / 2));
                selector.Left = Math.Min(SystemParameters.FullPrimaryScreenWidth - selector.Width, mousePoint.X);
                selector.Show();
            }
            else
            {
                // simply switch the layout
                SetBrowserMode((BrowserMode)(((int)Config.BrowserMode + 1) % 6));
                LoadPath(addressBar.Path);
            }
        }

        private void ViewSelectorChanged(object sender, EventArgs e)
        {
            SetBrowserMode(selector.SelectedMode);
            selector = null;
            LoadPath(addressBar.Path);
        }

        private void FileBrowserClick(object sender, MouseButtonEventArgs e)
        {
            // clicks on nothing should deselect the item
            if (e.OriginalSource is ScrollViewer)
                fileBrowser.SelectedItem = null;
        }

        private void FileBrowserDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // ignore doubleclicks when no or multiple items are selected.
            if (fileBrowser.SelectedItems.Count != 1)
                return;

            // try to open the selected item.
            Open(null, null);
        }

        private void LinkClicked(object sender, MouseButtonEventArgs e)
        {
            // A click on a group header or empty space leaves no quick link selected and does
            // nothing.
            QuickLink link = quickLinksPanel.SelectedItem as QuickLink;
            if (link == null)
                return;

            addressBar.SetPath(link.Link);
            LoadPath(link.Link);
        }

        /// <summary>
        /// Called by a background thread when a new file is loaded
        /// </summary>
        private void FileLoadedAsync(Operation sender, WbfsError error, int element)
        {
            FolderOperation folderOperation = sender as FolderOperation;
            if (element >= 0)
            {
                // BeginInvoke queues FileLoaded without waiting, so the background loader keeps
                // going while the list fills.
                fileBrowser.Dispatcher.BeginInvoke(new ParameterizedThreadStart(FileLoaded), folderOperation.CurrentFile);
                addressBar.BeginSetProgress(folderOperation.TotalCount, folderOperation.Total);
            }
            else
            {
                addressBar.BeginSetProgress(0, 0);
            }
        }

        /// <summary>
        /// Runs on the main thread, adds a new item to the list
        /// </summary>
        private void FileLoaded(object o)
        {
            if (o != null)
            {
                BrowserItemData data;
                if (o is WbfsFileInfo)
                    data = new BrowserItemData(o as WbfsFileInfo, fileBrowser.Dispatcher);
                else if (o is DirectoryInfo)
                    data = new BrowserItemData(o as DirectoryInfo, fileBrowser.Dispatcher);
                else if (o is WbfsDriveInfo)
                    data = new BrowserItemData(o as WbfsDriveInfo, fileBrowser.Dispatcher);
                else if (o is FileInfo)
                {
                    string path, dir;
                    // Shortcut and internet shortcut files are resolved to their target path and
                    // directory so the item can be opened as a shortcut.
                    if ((o as FileInfo).IsLnk())
                    {
                        (o as FileInfo).GetShortcutPath(out path, out dir);
                        data = new BrowserItemData(o as FileInfo, path, dir, fileBrowser.Dispatcher);
                    }
                    else if ((o as FileInfo).IsURL())
                    {
                        (o as FileInfo).GetURLPath(out path, out dir);
                        data = new BrowserItemData(o as FileInfo, path, dir, fileBrowser.Dispatcher);
                    }
                    else
                    {
                        data = new BrowserItemData(o as FileInfo, fileBrowser.Dispatcher);
                    }
                }
                else
                    data = null;

                browserCollection.Add(data);
            }
        }

        /// <summary>
        /// Handers to be called by a background thread when an operation is
        /// finished by the background thread
        /// </summary>
        private void OperationFinishedAsync(Operation sender, WbfsError error, int element)
        {
            Dispatcher.BeginInvoke(new ThreadStart(OperationFinished));
        }

        /// <summary>
        /// Handlers to be run on the main thread when an operation is finished
        /// </summary>
        private void OperationFinished()
        {
            LoadPath(addressBar.Path);
        }

        #endregion

        #region Browser modes

        private void SetBrowserMode(BrowserMode mode)
        {
            // save mode to config
            Config.BrowserMode = mode;

            string icon = "Icons/Menu/";

            switch (mode)
            {
                // Detail uses its own view and item style; every other mode shares the tile item
                // style and takes its item width from the configuration.
                case BrowserMode.Detail:
                    {
                        icon += "icon_iconsize_detail.png";
                        fileBrowser.View = fileBrowser.FindResource("detailModeView") as ViewBase;
                        fileBrowser.ItemContainerStyle = fileBrowser.FindResource("detailListViewItemStyle") as Style;
                    }
                    break;
                case BrowserMode.Tile:
                    {
                        icon += "icon_iconsize_tile.png";
                        fileBrowser.View = fileBrowser.FindResource("tileModeView") as ViewBase;
                        (fileBrowser.View as PlainView).ItemWidth = Config.ItemWidths[(int)Config.BrowserMode];
                        fileBrowser.ItemContainerStyle = fileBrowser.FindResource("tileListViewItemStyle") as Style;
                    }
                    break;
                case BrowserMode.Small:
                    {
                        icon += "icon_iconsize_small.png";
                        fileBrowser.View = fileBrowser.FindResource("smallModeView") as ViewBase;
                        (fileBrowser.View as PlainView).ItemWidth = Config.ItemWidths[(int)Config.BrowserMode];
                        fileBrowser.ItemContainerStyle = fileBrowser.FindResource("tileListViewItemStyle") as Style;
                    }
                    break;
                // Medium, Large and Extra all use the large view and differ only in icon and item
                // width.
                case BrowserMode.Medium:
                    {
                        icon += "icon_iconsize_medium.png";
                        fileBrowser.View = fileBrowser.FindResource("largeModeView") as ViewBase;
                        (fileBrowser.View as PlainView).ItemWidth = Config.ItemWidths[(int)Config.BrowserMode];
                        fileBrowser.ItemContainerStyle = fileBrowser.FindResource("tileListViewItemStyle") as Style;
                    }
                    break;
                case BrowserMode.Large:
                    {
                        icon += "icon_iconsize_large.png";
                        fileBrowser.View = fileBrowser.FindResource("largeModeView") as ViewBase;
                        (fileBrowser.View as PlainView).ItemWidth = Config.ItemWidths[(int)Config.BrowserMode];
                        fileBrowser.ItemContainerStyle = fileBrowser.FindResource("tileListViewItemStyle") as Style;
                    }
                    break;
                case BrowserMode.Extra:
                    {
                        icon += "icon_iconsize_extralarge.png";
                        fileBrowser.View = fileBrowser.FindResource("largeModeView") as ViewBase;
                        (fileBrowser.View as PlainView).ItemWidth = Config.ItemWidths[(int)Config.BrowserMode];
                        fileBrowser.ItemContainerStyle = fileBrowser.FindResource("tileListViewItemStyle") as Style;
                    }
                    break;
            }

            // The menu button's image tells which mode is active.
            imageBrowserMode.Source = icon.LoadImageLocal();
        }

        #endregion

        #region Utility Functions

        #region Quicklink Copy/Paste

        /// <summary>
        /// Each library gets a 16-pixel folder icon and uses "%computer%\" and the folder's full
        /// path as its link.
        /// </summary>
        private void AddLibraryLink(string path)
        {
            // Library links go into the quick libraries list in configuration order, which
            // RemoveLibrary relies on to remove a link by index.
            DirectoryInfo dir = new DirectoryInfo(path);
            QuickLink link = new QuickLink();
            link.Icon = dir.GetFolderIcon(16);
            link.Link = "%computer%\\" + dir.FullName;
            link.Text = dir.Name;
            link.Level = 10;
            quickLibraries.Items.Add(link);
        }

        #endregion

        #region CanExecute

        private void CanCut(object sender, CanExecuteRoutedEventArgs e)
        {
            // Commands can be queried before the controls exist; returning early leaves the
            // command disabled.
            if (fileBrowser == null)
                return;

            // Cut needs at least one selected item, and every selected item must be a game.
            if (fileBrowser.SelectedItems.Count == 0)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = true;
            foreach (BrowserItemData item in fileBrowser.SelectedItems)
            {
                if (!item.IsGame)
                    e.CanExecute = false;
            }
        }

        /// <summary>
        /// Same rule as Cut: at least one selection, all of them games.
        /// </summary>
        private void CanCopy(object sender, CanExecuteRoutedEventArgs e)
        {
            if (fileBrowser == null)
                return;

            if (fileBrowser.SelectedItems.Count == 0)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = true;
            foreach (BrowserItemData item in fileBrowser.SelectedItems)
            {
                if (!item.IsGame)
                    e.CanExecute = false;
            }
        }

        private void CanPaste(object sender, CanExecuteRoutedEventArgs e)
        {
            if (fileBrowser == null)
                return;

            // Paste needs a filled clipboard and a real folder as target; virtual places such as
            // the computer or library views cannot receive files.
            e.CanExecute = clipboard != null && clipboard.Length > 0 &&
                !EnvVars.VirtualPlace(GetPasteFolder(e.OriginalSource));
        }

        private void CanOpen(object sender, CanExecuteRoutedEventArgs e)
        {
            if (fileBrowser == null)
                return;

            // Only folders, shortcuts and drives can be opened; SelectedItem is the first of a
            // multiple selection.
            e.CanExecute = fileBrowser.SelectedItem != null &&
                ((fileBrowser.SelectedItem as BrowserItemData).IsFolder ||
                (fileBrowser.SelectedItem as BrowserItemData).IsShortcut ||
                (fileBrowser.SelectedItem as BrowserItemData).IsDrive);
        }

        private void CanBack(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Deletion is limited to games, like Cut and Copy.
        /// </summary>
        private void CanDelete(object sender, CanExecuteRoutedEventArgs e)
        {
            if (fileBrowser == null)
                return;

            if (fileBrowser.SelectedItems.Count == 0)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = true;
            foreach (BrowserItemData item in fileBrowser.SelectedItems)
            {
                if (!item.IsGame)
                    e.CanExecute = false;
            }
        }

        private void CanRename(object sender, CanExecuteRoutedEventArgs e)
        {
            if (fileBrowser == null)
                return;

            // Rename applies to a single game only.
            e.CanExecute = fileBrowser.SelectedItems.Count == 1 &&
                (fileBrowser.SelectedItem as BrowserItemData).IsGame;
        }

        private void CanFormat(object sender, CanExecuteRoutedEventArgs e)
        {
            if (fileBrowser == null)
                return;

            // The drive holding the system directory can never be formatted. With the system
            // directory on "C:\Windows", drive "E:\" passes, but "C:\" does not.
            e.CanExecute = fileBrowser.SelectedItems.Count == 1 &&
                (fileBrowser.SelectedItem as BrowserItemData).IsDrive &&
                char.ToUpper(Environment.SystemDirectory[0]) !=
                ((fileBrowser.SelectedItem as BrowserItemData).obj as WbfsDriveInfo).Name[0];
        }

        private void CanSetWbfs(object sender, CanExecuteRoutedEventArgs e)
        {
            if (fileBrowser == null)
                return;

            // Besides the Format rules, the drive must not already be a WBFS drive.
            e.CanExecute = fileBrowser.SelectedItems.Count == 1 &&
                (fileBrowser.SelectedItem as BrowserItemData).IsDrive &&
                char.ToUpper(Environment.SystemDirectory[0]) !=
                ((fileBrowser.SelectedItem as BrowserItemData).obj as WbfsDriveInfo).Name[0] &&
                !((fileBrowser.SelectedItem as BrowserItemData).obj as WbfsDriveInfo).IsWbfs;

            // The menu check mark mirrors the drive's current flag and is cleared whenever the
            // command is unavailable.
            menuFatWbfs.IsChecked = e.CanExecute && ((fileBrowser.SelectedItem as BrowserItemData).obj as WbfsDriveInfo).IsFatWbfs;
        }

        private void CanNewLibrary(object sender, CanExecuteRoutedEventArgs e)
        {
            if (addressBar == null)
                return;

            // The path must read exactly "%libraries%\", compared with case.
            e.CanExecute = addressBar.Path == "%libraries%\\";
        }

        private void CanRemoveLibrary(object sender, CanExecuteRoutedEventArgs e)
        {
            if (addressBar == null)
                return;

            // Outside the libraries view the handler returns and the command stays disabled.
            if (addressBar.Path != "%libraries%\\")
                return;

            if (fileBrowser.SelectedItems.Count == 0)
            {
                e.CanExecute = false;
                return;
            }

            // Every selected item must be a library folder.
            e.CanExecute = true;
            foreach (BrowserItemData item in fileBrowser.SelectedItems)
            {
                if (!item.IsFolder)
                    e.CanExecute = false;
            }
        }

        #endregion

        #region Execute

        private void Cut(object sender, ExecutedRoutedEventArgs e)
        {
            cutClipboard = true;
            // Keeps the underlying game objects, not the list items, so the clipboard survives
            // reloads of the list.
            clipboard = fileBrowser.SelectedItems.Cast<BrowserItemData>()
                .Select(d => d.obj as WbfsFileInfo).ToArray();
        }

        private void Copy(object sender, ExecutedRoutedEventArgs e)
        {
            cutClipboard = false;
            clipboard = fileBrowser.SelectedItems.Cast<BrowserItemData>()
                .Select(d => d.obj as WbfsFileInfo).ToArray();
        }

        private void Paste(object sender, ExecutedRoutedEventArgs e)
        {
            // The target is chosen the same way CanPaste checked it, from the element the command
            // came from.
            string destination = GetPasteFolder(e.OriginalSource);

            // The same call serves both copy and cut; cutClipboard selects the move, and what is
            // moved leaves the clipboard.
            FileOp.BeginCopy(clipboard, destination, e.Parameter as WbfsFormat, cutClipboard, OperationFinishedAsync);
            if (cutClipboard)
                clipboard = null;
        }

        private void Open(object sender, ExecutedRoutedEventArgs e)
        {
            BrowserItemData item = fileBrowser.SelectedItem as BrowserItemData;

            // Folders and drives extend the current path, so the history keeps one entry per
            // level.
            if (item.IsFolder)
            {
                DirectoryInfo dir = item.obj as DirectoryInfo;
                // Library folders are listed under %libraries%, which does not expand, so they open
                // at their own path.
                if (EnvVars.VirtualPlace(addressBar.Path))
                    addressBar.SetPath("%computer%\\" + dir.FullName);
                else
                    addressBar.AppendPath(dir.Name);
                LoadPath(addressBar.Path);
            }
            else if (item.IsDrive)
            {
                WbfsDriveInfo drive = item.obj as WbfsDriveInfo;
                addressBar.AppendPath(drive.Name);
                LoadPath(addressBar.Path);
            }
            else if (item.IsShortcut && item.IsShortcutDir)
            {
                // A folder shortcut's target path is placed under "%computer%\" before navigating.
                string path = "%computer%\\" + (string)item.meta;
                addressBar.SetPath(path);
                LoadPath(path);
            }
        }

        private void Back(object sender, ExecutedRoutedEventArgs e)
        {
            NavigateBackward(sender, e);
        }

        private void Delete(object sender, ExecutedRoutedEventArgs e)
        {
            // Deletion runs only after the user agrees, in the background, with the list reloaded
            // when it ends.
            if (MessageBox.Show("Permanently delete files?",
                "WbfsSync", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                IEnumerable<WbfsFileInfo> data = fileBrowser.SelectedItems.Cast<BrowserItemData>()
                    .Select(d => d.obj as WbfsFileInfo);
                FileOp.BeginDelete(data.ToArray(), OperationFinishedAsync);
            }
        }

        private void Rename(object sender, ExecutedRoutedEventArgs e)
        {
            // CanRename allows one game only. Its code stays; the new title is written into its
            // disc header.
            WbfsFileInfo game = (fileBrowser.SelectedItem as BrowserItemData).obj as WbfsFileInfo;
            // The dialog starts with the game's current name.
            DialogRename dialog = new DialogRename(game.Name);
            dialog.Owner = this;

            if (dialog.ShowDialog() == true)
            {
                WbfsError error = game.ChangeHeader(game.Code, dialog.NewTitle);
                if (error != WbfsError.OK)
                    MessageBox.Show(
                        string.Format("Error renaming game, error {0}", error),
                        "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
                // The list reloads whether or not renaming succeeded.
                OperationFinished();
            }
        }

        private void Format(object sender, ExecutedRoutedEventArgs e)
        {
            WbfsError error;
            WbfsDevice device;
            BrowserItemData item = fileBrowser.SelectedItem as BrowserItemData;

            // Formatting runs synchronously on the UI thread and only after a confirmation; the
            // list reloads even when the user declines.
            if (MessageBox.Show("Formatting will erase ALL data on the disk, continue?",
                "WbfsSync", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                error = WbfsDevice.Format((item.obj as WbfsDriveInfo).Name, out device);

                if (error != WbfsError.OK)
                    MessageBox.Show(
                        string.Format("Error formatting disk, error {0}", error),
                        "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            OperationFinished();
        }

        private void SetWbfs(object sender, ExecutedRoutedEventArgs e)
        {
            BrowserItemData item = fileBrowser.SelectedItem as BrowserItemData;
            WbfsDriveInfo drive = item.obj as WbfsDriveInfo;
            // Flips the FAT WBFS flag of the selected drive, then refreshes the item's Name so its
            // displayed text follows.
            drive.IsFatWbfs = !drive.IsFatWbfs;
            item.Update("Name");
        }

        private void NewLibrary(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string path = dialog.SelectedPath;
                // A trailing backslash is added so "D:\Games" and "D:\Games\" count as the same
                // library, and the comparison ignores case.
                if (!path.EndsWith("\\"))
                    path += "\\";

                if (!Config.Libraries.Contains(path, StringComparer.CurrentCultureIgnoreCase))
                {
                    Config.Libraries.Add(path);
                    AddLibraryLink(path);
                }
            }

            // Reloads so a new library appears when the libraries view is open.
            LoadPath(addressBar.Path);
        }

        private void RemoveLibrary(object sender, ExecutedRoutedEventArgs e)
        {
            // Every selected folder is looked up in the library list, and its link is removed at
            // the same index.
            foreach (BrowserItemData item in fileBrowser.SelectedItems)
            {
                DirectoryInfo dir = item.obj as DirectoryInfo;

                for (int i = 0; i < Config.Libraries.Count; i++)
                {
                    // Library entries are matched case-insensitively against the folder's full path.
                    // Each has its quick link at the same index.
                    if (string.Compare(Config.Libraries[i], dir.FullName, StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        Config.Libraries.RemoveAt(i);
                        quickLibraries.Items.RemoveAt(i);
                    }
                }
            }

            // Reloads so the removed libraries leave the view.
            LoadPath(addressBar.Path);
        }

        #endregion
        #endregion
    }
}
