/*
 * A button for one address bar segment, whose Text is a dependency property so bindings can set
 * it; its static constructor gives it its own default style.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace WbfsSync.Controls
{
    /// <summary>
    /// One segment of the address bar, showing Text.
    /// </summary>
    public class PathButton : ButtonBase
    {
        /// <summary>
        /// Registered without metadata, so Text defaults to null and a change runs no callback.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(PathButton));

        static PathButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PathButton), new FrameworkPropertyMetadata(typeof(PathButton)));
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
    }
}
