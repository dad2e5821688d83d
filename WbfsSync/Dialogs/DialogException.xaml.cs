using System;
using System.Windows;

namespace WbfsSync.Dialogs
{
    /// <summary>
    /// Reports an exception: where it happened and its message, with its full text below. It is
    /// shown modal, and its button closes it.
    /// </summary>
    public partial class DialogException : Window
    {
        public DialogException(Exception ex, string context)
        {
            InitializeComponent();
            messageText.Text = string.IsNullOrEmpty(context) ? ex.Message : context + ": " + ex.Message;
            detailText.Text = ex.ToString();
        }
    }
}
