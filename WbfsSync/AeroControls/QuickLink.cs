/*
 * A clickable row that paints itself. It draws a background strip from Skin images for the
 * clicked-and-focused, clicked-but-unfocused or hovered state, then an optional 16px icon, the
 * caption trimmed with an ellipsis, and an optional 11px special icon near the right edge. Mouse
 * moves track whether the pointer is over the special icon. A left press records which part was
 * hit and passes this link to the parent's BroadcastClick, and OnClick then raises either
 * SpecialClick or the normal Click. Draw positions are cached in fields, recomputed when size,
 * level or icon visibility change, and followed by Invalidate.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace WBFSSync.AeroControls
{
    public class QuickLink : UserControl
    {
        /// <summary>
        /// Icon x at level 0. Each level adds SevenLeftMarginAdd, so level 2 puts the icon at 19 +
        /// 20 = 39.
        /// </summary>
        public const int SevenLeftMarginStart = 19;
        public const int SevenLeftMarginAdd = 10;
        private string linktext = "";
        private Image linkimage;
        private bool drawimage = true;
        private Image specialimage;
        private Image specialimageOver;
        private Brush foreBrush;
        private int level;

        /// <summary>
        /// Cached paint coordinates, kept in step with Width, Height, level and drawimage by the
        /// constructor and the change handlers.
        /// </summary>
        int iconDrawPos_x, iconDrawPos_y;
        int textDrawPos_x, textDrawPos_y;
        int specialIconDrawPos_x, specialIconDrawPos_y;
        private bool mouse_in_control = false;
        private bool control_clicked = false;
        private bool mouse_in_special = false;
        private bool special_clicked = false;

        /// <summary>
        /// Until the first mouse move this stays at (-1,-1), so CheckMouseIntersection is false for
        /// any box whose origin is not negative.
        /// </summary>
        private Point mousePosition = new Point(-1, -1);

        private ToolTip specialTooltip = new ToolTip();
        private string tooltiptext = "";

        StringFormat textFormat = new StringFormat();

        private System.ComponentModel.IContainer components;

        private QuickLinksPanel parent;
        /// <summary>
        /// Runs after InitializeComponent has set the size to 150x21, so the special icon lands at
        /// (132, 5), the icon at y 2, and the text at x 40 because level is still 0. foreBrush
        /// takes ForeColor once, so a later ForeColor change does not reach the caption.
        /// </summary>
        public QuickLink( QuickLinksPanel parent )
        {
            this.parent = parent;
            InitializeComponent();

            foreBrush = new SolidBrush(this.ForeColor); //just one brush for fore, why to instance each time...
            textFormat.Trimming = StringTrimming.EllipsisCharacter;

            specialIconDrawPos_x = this.Width - 18;
            specialIconDrawPos_y = (this.Height - 11) / 2;

            iconDrawPos_x = SevenLeftMarginStart + (SevenLeftMarginAdd * level);
            iconDrawPos_y = (this.Height - 16) / 2;

            textDrawPos_x = 40 + (SevenLeftMarginAdd * level);
            textDrawPos_y = (this.Height - Skin.CaptionFont.Height) / 2;
        }

        /// <summary>
        /// Half-open test: the left and top edges are inside, the right and bottom edges are not.
        /// With x 132 and w 11, X 142 hits and X 143 misses.
        /// </summary>
        public bool CheckMouseIntersection( int x, int y, int w, int h )
        {
            return mousePosition.X >= x && mousePosition.X < (x + w) && mousePosition.Y >= y && mousePosition.Y < ( y + h );
        }

        #region Design Properties

        public Image Icon
        {
            get { return linkimage; }
            set
            {
                linkimage = value;
                OnIconChanged();
            }
        }

        public Image SpecialIcon
        {
            get { return specialimage; }
            set
            {
                specialimage = value;
                OnSpecialIconChanged();
            }
        }

        public Image SpecialIconOver
        {
            get { return specialimageOver; }
            set
            {
                specialimageOver = value;
                OnSpecialIconChanged();
            }
        }

        /// <summary>
        /// This hides Control.Text, so code holding the link as a Control reads and writes the base
        /// value, not linktext.
        /// </summary>
        public string Text
        {
            get { return linktext; }
            set
            {
                linktext = value;
                OnTextChanged();
            }
        }

        /// <summary>
        /// Setting this only repaints. Unlike a mouse press, it does not call BroadcastClick.
        /// </summary>
        public bool Clicked
        {
            get { return control_clicked; }
            set
            {
                control_clicked = value;
                OnClickedStateChanged();
            }
        }

        public bool ShowIcon
        {
            get { return drawimage; }
            set
            {
                drawimage = value;
                OnShowIconChanged();
            }
        }

        /// <summary>
        /// Changing the level re-indents both icon and text by 10px per level through
        /// OnLevelChanged.
        /// </summary>
        public int Level
        {
            get { return level; }
            set
            {
                level = value;
                OnLevelChanged();
            }
        }

        public string TooltipText
        {
            get { return tooltiptext; }
            set
            {
                tooltiptext = value;
                OnToolTipTextChanged();
            }
        }

        #endregion

        #region Events

        public event EventHandler SpecialClick;

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            // The three-slice background uses 3px end caps, with the middle stretched over Width -
            // 6, always 21px tall whatever Height is.
            if( control_clicked )
            {
                if( this.Focused )
                {
                    e.Graphics.DrawImage(Skin.quicklink_l_c, 0, 0, 3, 21);
                    e.Graphics.DrawImage(Skin.quicklink_m_c, 3, 0, this.Width - 6, 21);
                    e.Graphics.DrawImage(Skin.quicklink_r_c, this.Width - 3, 0, 3, 21);
                }
                else
                {
                    e.Graphics.DrawImage(Skin.quicklink_l_oc, 0, 0, 3, 21);
                    e.Graphics.DrawImage(Skin.quicklink_m_oc, 3, 0, this.Width - 6, 21);
                    e.Graphics.DrawImage(Skin.quicklink_r_oc, this.Width - 3, 0, 3, 21);
                }
            }
            else if( mouse_in_control )
            {
                e.Graphics.DrawImage(Skin.quicklink_l_o, 0, 0, 3, 21);
                e.Graphics.DrawImage(Skin.quicklink_m_o, 3, 0, this.Width - 6, 21);
                e.Graphics.DrawImage(Skin.quicklink_r_o, this.Width - 3, 0, 3, 21);
            }

            if( drawimage && linkimage != null ) {
                e.Graphics.DrawImage(linkimage, iconDrawPos_x, iconDrawPos_y, 16, 16);
            }
            if( linktext != string.Empty )
            {
                // When the special icon is shown, the text box stops 18px short of the right edge.
                // At width 150, level 0 with the icon shown, the width is 132 - 40 = 92.
                RectangleF r = new RectangleF(textDrawPos_x, textDrawPos_y, (specialimage != null && specialimageOver != null ? this.Width - 18 : this.Width ) - textDrawPos_x, Skin.CaptionFont.Height);
                e.Graphics.DrawString( linktext, Skin.CaptionFont, foreBrush, r, textFormat);
            }
            if( specialimage != null && specialimageOver != null )
            {
                // The hover image shows only while the pointer is over the special icon and it is
                // not pressed, so pressing swaps back to the plain image.
                if (mouse_in_special && !special_clicked)
                {
                    e.Graphics.DrawImage( specialimageOver, specialIconDrawPos_x, specialIconDrawPos_y, 11, 11);
                }
                else
                {
                    e.Graphics.DrawImage( specialimage, specialIconDrawPos_x, specialIconDrawPos_y, 11, 11);
                }
            }
            
            base.OnPaint(e);
        }

        private void OnTextChanged()
        {
            this.Invalidate();
        }

        private void OnIconChanged()
        {
            this.Invalidate();
        }

        private void OnSpecialIconChanged()
        {
            this.Invalidate();
        }

        private void OnClickedStateChanged()
        {
            this.Invalidate();
        }

        /// <summary>
        /// With the icon hidden, the text moves into the icon's slot. At level 1 that is x 29
        /// instead of 50.
        /// </summary>
        private void OnShowIconChanged()
        {
            if( drawimage )
            {
                textDrawPos_x = 40 + (SevenLeftMarginAdd * level);
            }
            else
            {
                textDrawPos_x = SevenLeftMarginStart + (SevenLeftMarginAdd * level);
            }
            this.Invalidate();
        }

        private void OnLevelChanged()
        {
            iconDrawPos_x = SevenLeftMarginStart + (SevenLeftMarginAdd * level);
            if (drawimage)
            {
                textDrawPos_x = 40 + (SevenLeftMarginAdd * level);
            }
            else
            {
                textDrawPos_x = SevenLeftMarginStart + (SevenLeftMarginAdd * level);
            }
            this.Invalidate();
        }

        /// <summary>
        /// The tooltip covers the whole control but starts inactive. OnMouseMove turns it on only
        /// while the pointer is over the special icon.
        /// </summary>
        private void OnToolTipTextChanged()
        {
            specialTooltip.SetToolTip(this, tooltiptext);
            specialTooltip.Active = false;
        }

        #endregion

        #region Overrides

        protected override void OnLostFocus(EventArgs e)
        {
            this.Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            specialIconDrawPos_x = this.Width - 18;
            specialIconDrawPos_y = (this.Height - 11) / 2;
            this.Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            mouse_in_control = true;
            this.Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            mouse_in_control = false;
            mouse_in_special = false;
            this.Invalidate();
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Only the left button counts. Other buttons return before base.OnMouseDown, so MouseDown
        /// handlers never see them.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            // Pressing the special icon leaves control_clicked unchanged, so the link's selected
            // look stays as it was.
            if( mouse_in_special )
            {
                special_clicked = true;
            }
            else
            {
                special_clicked = false;
                control_clicked = true;
            }
            parent.BroadcastClick(this);
            this.Invalidate();
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Windows Forms raises Click before MouseUp, so special_clicked still holds the value set
        /// in OnMouseDown. SpecialClick receives null as its EventArgs.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            if (special_clicked)
            {
                if (SpecialClick != null)
                {
                    SpecialClick(this, null);
                }
            }
            else
            {
                base.OnClick(e);
            }
        }

        /// <summary>
        /// Only the special icon's rectangle is repainted, enough to redraw it after the pressed
        /// state clears.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            special_clicked = false;
            this.Invalidate(new Rectangle(specialIconDrawPos_x, specialIconDrawPos_y, 11, 11));
            base.OnMouseUp(e);
        }

        /// <summary>
        /// mouse_in_special is updated and a repaint requested only when the hit result changes,
        /// not on every move.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            mousePosition = new Point(e.X, e.Y);
            // The icon is drawn only when both of its images are set, and only then is it a button.
            if( specialimage != null && specialimageOver != null )
            {
                bool in_special = CheckMouseIntersection(specialIconDrawPos_x, specialIconDrawPos_y, 11, 11);
                if ( in_special != mouse_in_special)
                {
                    mouse_in_special = in_special;
                    specialTooltip.Active = in_special;
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// The brush, string format and tooltip are created by this control, so it disposes them
        /// here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing)
            {
                foreBrush.Dispose();
                textFormat.Dispose();
                specialTooltip.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// The 150x21 size set here is what the constructor's cached positions are computed from.
        /// DoubleBuffered lets each full Invalidate repaint be drawn off screen.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Transparent;
            this.DoubleBuffered = true;
            this.Name = "QuickLink";
            this.Size = new Size(150, 21);
            this.ResumeLayout(false);
        }
    }
}
