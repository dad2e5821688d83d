using System.Windows;
using System.Windows.Controls;

namespace WbfsSync.Themes
{
    /// <summary>
    /// A ListView view that wraps its items in rows of ItemWidth, each drawn by ItemTemplate. The
    /// ListView takes the style keyed PlainView in Themes/Generic.xaml while this view is set.
    /// </summary>
    public class PlainView : ViewBase
    {
        public static readonly DependencyProperty ItemWidthProperty =
            WrapPanel.ItemWidthProperty.AddOwner(typeof(PlainView));
        public static readonly DependencyProperty ItemTemplateProperty =
            ItemsControl.ItemTemplateProperty.AddOwner(typeof(PlainView));

        public double ItemWidth
        {
            get { return (double)GetValue(ItemWidthProperty); }
            set { SetValue(ItemWidthProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        protected override object DefaultStyleKey
        {
            get { return new ComponentResourceKey(typeof(PlainView), "PlainView"); }
        }
    }
}
