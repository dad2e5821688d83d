using System.Windows;

namespace WbfsSync.Dialogs
{
    /// <summary>
    /// Asks for a game's new title, starting from its current one. OK needs a title.
    /// </summary>
    public partial class DialogRename : Window
    {
        public DialogRename(string title)
        {
            InitializeComponent();
            titleBox.Text = title;
            titleBox.SelectAll();
        }

        public string NewTitle
        {
            get { return titleBox.Text; }
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            if (titleBox.Text.Trim().Length > 0)
                DialogResult = true;
        }
    }
}
