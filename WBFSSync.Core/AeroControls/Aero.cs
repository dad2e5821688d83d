/*
 * Gives a form a glass border when desktop composition is on. The constructor extends the window
 * frame into the client area by the form's Padding, then hooks the form's events. Each paint
 * clears to black, which the extended frame shows through, and fills the inner rectangle with the
 * back color. The Resize and PaddingChanged handlers keep the margins and the inner rectangle in
 * step with the form.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace WBFSSync.AeroControls
{
    class Aero
    {
        /// <summary>
        /// With PreserveSig false, a failing HRESULT becomes an exception. That is why
        /// IsAeroEnabled wraps the call. A return value stands for a last native out parameter,
        /// so DwmExtendFrameIntoClientArea, which has none, returns void.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = false)]
        public static extern void DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

        [DllImport("dwmapi.dll", PreserveSig = false)]
        public static extern bool DwmIsCompositionEnabled();

        /// <summary>
        /// Composition is queried on every read, and any exception, a missing dwmapi.dll included,
        /// yields false.
        /// </summary>
        public static bool IsAeroEnabled
        {
            get
            {
                try
                {
                    return DwmIsCompositionEnabled();
                }
                catch
                {
                    return false;
                }
            }
        }

        private bool active = true;

        public bool Active
        {
            get { return active; }
            set { active = value; }
        }

        Brush clientBrush;
        Rectangle clientArea;
        MARGINS margins;

        /// <summary>
        /// When composition is off at construction, no event is hooked and the form paints as
        /// usual. Later changes in composition never attach the handlers.
        /// </summary>
        public Aero(Form window)
        {
            if (IsAeroEnabled)
            {
                margins = new MARGINS(window.Padding.Left, window.Padding.Right, window.Padding.Top, window.Padding.Bottom);
                clientBrush = new SolidBrush(window.BackColor);
                // For a 400x300 client area with Padding 10 on all sides, this gives a rectangle
                // at (10,10) sized 380x280.
                clientArea = new Rectangle(
                    margins.Left,
                    margins.Top,
                    window.ClientRectangle.Width - margins.Left - margins.Right,
                    window.ClientRectangle.Height - margins.Top - margins.Bottom);

                DwmExtendFrameIntoClientArea(window.Handle, ref margins);

                window.Paint += window_Paint;
                window.Resize += window_Resize;
                window.BackColorChanged += window_BackColorChanged;
                window.PaddingChanged += window_PaddingChanged;
            }
        }

        void window_PaddingChanged(object sender, EventArgs e)
        {
            Form window = sender as Form;
            margins = new MARGINS(window.Padding.Left, window.Padding.Right, window.Padding.Top, window.Padding.Bottom);
            DwmExtendFrameIntoClientArea(window.Handle, ref margins);
            // The inner rectangle depends on the margins, so it is rebuilt after they change,
            // before the repaint.
            window_Resize(sender, e);
            window.Invalidate();
        }

        void window_BackColorChanged(object sender, EventArgs e)
        {
            // The old brush is disposed before being replaced.
            clientBrush.Dispose();
            clientBrush = new SolidBrush((sender as Form).BackColor);
        }

        void window_Resize(object sender, EventArgs e)
        {
            Form window = sender as Form;
            clientArea = new Rectangle(
                margins.Left,
                margins.Top,
                window.ClientRectangle.Width - margins.Left - margins.Right,
                window.ClientRectangle.Height - margins.Top - margins.Bottom);
        }

        void window_Paint(object sender, PaintEventArgs e)
        {
            if (IsAeroEnabled)
            {
                // Paint checks composition again, because it can be switched off while the form is
                // open.
                e.Graphics.Clear(Color.Black);
                e.Graphics.FillRectangle(clientBrush, clientArea);
            }
        }

        /// <summary>
        /// Field order must match the native MARGINS layout: left, right, top, bottom.
        /// </summary>
        public struct MARGINS
        {
            public int Left;
            public int Right;
            public int Top;
            public int Bottom;

            public MARGINS(int l, int r, int t, int b)
            {
                Left = l;
                Right = r;
                Top = t;
                Bottom = b;
            }
        }
    }
}
