using System;
using System.Windows;
using System.Windows.Media;

namespace WbfsSync.Dialogs
{
    /// <summary>
    /// Progress of a copy, move or delete: what it does, from where to where, and a Cancel button.
    /// It is made on the UI thread; the Begin methods are called by the worker and run on the
    /// dialog's thread.
    /// </summary>
    public partial class DialogCopyFiles : Window
    {
        public DialogCopyFiles()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets the bar to value of max; max -1 marks the operation paused and -2 failed, leaving
        /// the bar where it is.
        /// </summary>
        public void BeginSetProgress(double max, double value)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (max == -1)
                    progress.Foreground = Brushes.Goldenrod;
                else if (max == -2)
                    progress.Foreground = Brushes.Red;
                else
                {
                    progress.ClearValue(ForegroundProperty);
                    progress.Maximum = max;
                    progress.Value = value;
                }
            }));
        }

        /// <summary>
        /// Shows the caption and the source and destination folders; the full paths are their
        /// tooltips.
        /// </summary>
        public void BeginSetBasicInfo(string caption, string srcDir, string srcPath, string dstDir, string dstPath)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                captionText.Text = caption;
                sourceText.Text = "From: " + srcDir;
                sourceText.ToolTip = srcPath;
                destinationText.Text = "To: " + dstDir;
                destinationText.ToolTip = dstPath;
            }));
        }

        public void BeginShow()
        {
            Dispatcher.BeginInvoke(new Action(Show));
        }

        /// <summary>
        /// Closes the dialog unless the user closed it already.
        /// </summary>
        public void BeginClose()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsVisible)
                    Close();
            }));
        }
    }
}
