using System.Windows;
using System.Windows.Controls;

namespace WbfsSync.Controls
{
    /// <summary>
    /// A flat button for the navigation and address bars.
    /// </summary>
    public class ImageButton : Button
    {
        static ImageButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageButton), new FrameworkPropertyMetadata(typeof(ImageButton)));
        }
    }
}
