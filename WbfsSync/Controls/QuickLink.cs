/*
 * Builds a tree item whose header is made in code: a 16x16 image beside a text block, each bound
 * to this item's own Icon and Text dependency properties, so setting either one updates the
 * header. Link and Level are plain properties and raise no change notifications.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace WbfsSync.Controls
{
    /// <summary>
    /// An entry of the quick links tree: Icon and Text, opening the place Link when clicked.
    /// </summary>
    public class QuickLink : TreeViewItem
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(QuickLink));
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(ImageSource), typeof(QuickLink));

        public string Link { get; set; }
        public int Level { get; set; }

        public QuickLink()
        {
            Image image = new Image { Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0) };
            // Source = this makes the binding read from the item itself rather than from its
            // DataContext.
            image.SetBinding(Image.SourceProperty, new Binding("Icon") { Source = this });
            TextBlock text = new TextBlock();
            text.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = this });
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(image);
            header.Children.Add(text);
            Header = header;
        }

        public string Text
        {
            // WPF bindings and XAML set the dependency property directly without calling this
            // setter, so the accessors must do nothing beyond GetValue and SetValue.
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
    }
}
