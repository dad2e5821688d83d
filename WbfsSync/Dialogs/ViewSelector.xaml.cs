using System;
using System.Windows;
using System.Windows.Controls;
using WbfsSync.Core;

namespace WbfsSync.Dialogs
{
    /// <summary>
    /// A popup listing the browser modes; picking one raises SelectedModeChanged and closes it.
    /// </summary>
    public partial class ViewSelector : Window
    {
        public event EventHandler SelectedModeChanged;

        public BrowserMode SelectedMode { get; private set; }

        public ViewSelector()
        {
            InitializeComponent();
            // The names come in the order of their values, so a row's index is its mode.
            modeList.ItemsSource = Enum.GetNames(typeof(BrowserMode));
        }

        private void ModeSelected(object sender, SelectionChangedEventArgs e)
        {
            SelectedMode = (BrowserMode)modeList.SelectedIndex;
            if (SelectedModeChanged != null)
                SelectedModeChanged(this, EventArgs.Empty);
            Close();
        }
    }
}
