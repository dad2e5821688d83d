using System.Windows;
using System.Windows.Controls.Primitives;

namespace WbfsSync.Controls
{
    /// <summary>
    /// A flat menu bar button; it shows the text of its command.
    /// </summary>
    public class MenuButton : ButtonBase
    {
        static MenuButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MenuButton), new FrameworkPropertyMetadata(typeof(MenuButton)));
        }
    }

    /// <summary>
    /// A flat menu bar toggle; it shows the text of its command and is lit while checked.
    /// </summary>
    public class MenuToggleButton : ToggleButton
    {
        static MenuToggleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MenuToggleButton), new FrameworkPropertyMetadata(typeof(MenuToggleButton)));
        }
    }
}
