/*
 * A Button subclass that draws its look from a theme style keyed to its own type.
 */
using System.Windows;
using System.Windows.Controls;

namespace WbfsSync.Controls
{
    public class MenuDropButton : Button
    {
        static MenuDropButton()
        {
            // Otherwise it would inherit Button's default style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MenuDropButton), new FrameworkPropertyMetadata(typeof(MenuDropButton)));
        }
        public MenuDropButton()
        {
        }
    }
}
