using System;
using System.Windows.Controls;

namespace WbfsSync.Controls
{
    /// <summary>
    /// A text box that raises SearchQueryChanged whenever its text changes.
    /// </summary>
    public class SearchBox : TextBox
    {
        public event EventHandler SearchQueryChanged;

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (SearchQueryChanged != null)
                SearchQueryChanged(this, EventArgs.Empty);
        }
    }
}
