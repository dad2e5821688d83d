/*
 * Shows a folder path as a row of clickable segment buttons inside a scroll area, with a folder
 * icon, a background that changes on hover and an optional progress bar. SetPath rebuilds the row
 * from a full path, AppendPath adds segments to its end, and clicking a segment cuts both the
 * buttons and the stored path back to that segment. SetPath and AppendPath keep the stored path
 * ending in a backslash, which the cut-back arithmetic relies on. The levels count must match the
 * number of segment buttons. Clicking a segment and the refresh button both report the current
 * path through PathChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WbfsSync.Core;

using WBFSe3.IO;
using System.Windows.Input;

namespace WbfsSync.Controls
{
    public delegate void PathChangedEventHandler(string newPath);
    /// <summary>
    /// Interaction logic for PathBox.xaml
    /// </summary>
    public partial class PathBox : UserControl
    {
        /// <summary>
        /// Number of segment buttons currently in pathStack; p_Click uses it to work out how many
        /// trailing buttons to drop.
        /// </summary>
        private int levels;

        public event PathChangedEventHandler PathChanged;

        public string Path { get { return path; } }

        protected SolidColorBrush inactiveBack;
        protected SolidColorBrush activeBack;

        private string path = string.Empty;

        public PathBox()
        {
            // Semi-transparent light grey fills; the hover fill is lighter and more opaque than
            // the idle one.
            inactiveBack = new SolidColorBrush(Color.FromArgb(192, 240, 240, 240));
            activeBack = new SolidColorBrush(Color.FromArgb(230, 248, 248, 248));

            InitializeComponent();
            RectangleBack1.Fill = inactiveBack;
            MouseEnter += new MouseEventHandler(WSPathBox_MouseEnter);
            MouseLeave += new MouseEventHandler(WSPathBox_MouseLeave);
            refreshButton.Click += new RoutedEventHandler(refreshButton_Click);
        }

        private void WSPathBox_MouseLeave(object sender, MouseEventArgs e)
        {
            RectangleBack1.Fill = inactiveBack;
        }

        private void WSPathBox_MouseEnter(object sender, MouseEventArgs e)
        {
            RectangleBack1.Fill = activeBack;
        }

        private void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Refresh raises the event with the unchanged path so listeners can reload it.
            if (PathChanged != null)
                PathChanged(path);
        }

        private void p_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's index is its zero-based depth, and every button after it is
            // removed.
            int pos = pathStack.Children.IndexOf(sender as UIElement);
            int lvlremove = levels - pos - 1;
            pathStack.Children.RemoveRange(pos + 1, lvlremove);
            levels = pos + 1;
            mainScroll.ScrollToRightEnd();

            // Steps back lvlremove + 1 backslashes, because the first step lands on the trailing
            // one. For example, with "C:\Games\Wii\" and levels 3, clicking Games (pos 1) gives
            // lvlremove 1; i goes 13, 12, 8, and path becomes "C:\Games\".
            int i = path.Length;
            for (int l = 0; l <= lvlremove; l++)
                i = path.LastIndexOf('\\', i - 1);
            path = path.Substring(0, i + 1);

            iconImage.Source = path.GetFolderMiniature();

            if (PathChanged != null)
                PathChanged(path);
        }

        public void SetPath(string path)
        {
            this.path = path;
            if (!this.path.EndsWith("\\"))
                this.path += '\\';
            // Empty parts are dropped, so a trailing or doubled backslash adds no segment.
            string[] splt = path.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            levels = splt.Length;

            iconImage.Source = this.path.GetFolderMiniature();

            pathStack.Children.Clear();

            PathButton p;
            WbfsDriveInfo drive;

            foreach (string pt in splt)
            {
                p = new PathButton();
                p.Click += new RoutedEventHandler(p_Click);
                p.Margin = new Thickness(0, 2, 0, 2);

                // Segments starting with % are labelled through EnvVars, and drive roots such as
                // "C:" get the drive's language label. The stored path keeps the raw segment text.
                if (pt.StartsWith("%"))
                    p.Text = EnvVars.GetVarString(pt);
                else if (pt.EndsWith(":"))
                {
                    WbfsDriveInfo.GetDrive(pt, out drive);
                    p.Text = Core.Language.GetDriveString(drive);
                }
                else
                    p.Text = pt;
                pathStack.Children.Add(p);
            }
            // Keeps the deepest segment in view.
            mainScroll.ScrollToRightEnd();
        }

        public void AppendPath(string path)
        {
            string[] splt = path.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            this.path += path;
            if (!this.path.EndsWith("\\"))
                this.path += '\\';

            levels += splt.Length;

            iconImage.Source = this.path.GetFolderMiniature();

            PathButton p;

            foreach (string pt in splt)
            {
                p = new PathButton();
                p.Click += new RoutedEventHandler(p_Click);
                p.Margin = new Thickness(0, 2, 0, 2);
                // Appended segments show their raw text, without the % or drive lookups that
                // SetPath applies.
                p.Text = pt;
                pathStack.Children.Add(p);
            }
            mainScroll.ScrollToRightEnd();
        }


        public delegate void SetProgressDelegate(double maximum, double value);

        public void BeginSetProgress(double maximum, double value)
        {
            // The update is queued on the control's dispatcher, so it can be called from any
            // thread and returns before the bar changes.
            this.Dispatcher.BeginInvoke(new SetProgressDelegate((max, val) =>
            {
                // A maximum of zero hides the bar instead of setting its range.
                if (max == 0)
                {
                    MainProgress.Visibility = Visibility.Collapsed;
                    return;
                }
                MainProgress.Visibility = Visibility.Visible;
                MainProgress.Maximum = max;
                MainProgress.Value = val;
            }), maximum, value);
        }
    }
}
