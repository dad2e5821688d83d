using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

//ReSharper disable InconsistentNaming
namespace WBFSSync.AeroControls
{
    internal class ClipboardListView : ListView
    {

        Brush BackgroundBrush;
        public ClipboardListView()
        {
            DoubleBuffered = true;

            //New ListView
            View = View.Details;
            // With owner draw on, every subitem is painted by OnDrawSubItem below.
            OwnerDraw = true;

            //New Column
            Columns.Add(new ColumnHeader());

            //Show Info About Items
            ShowItemToolTips = true;

            //BackgroundBrush 
            BackgroundBrush = new SolidBrush(BackColor);

        }
        //Custom BackColor
        protected override void OnBackColorChanged(EventArgs e)
        {
            // Rebuilt so background fills follow the new color rather than the one captured at
            // construction. The old brush is released first.
            if (BackgroundBrush != null)
                BackgroundBrush.Dispose();
            BackgroundBrush = new SolidBrush(BackColor);
            base.OnBackColorChanged(e);
        }
        //Automatically Resize First Column
        protected override void OnResize(EventArgs e)
        {
            // Guarded because a resize can arrive with no column. The first column fills the width
            // minus 17, so 300 wide gives 283.
            if (Columns.Count > 0)
                Columns[0].Width = Width - 17;
            base.OnResize(e);
        }
        /// <summary>
        /// Replaces all items with the given entries, each holding the entry as both Text and Tag.
        /// An empty array leaves the view empty; a null array throws.
        /// </summary>
        public void UpdateClipboardList(string[] list)
        {
            SuspendLayout();
            Items.Clear();
            for(int i = 0; i < list.Length; i++)
            {
                ListViewItem LVI = new ListViewItem();
                LVI.Text = list[i];
                LVI.Tag = list[i];
                Items.Add(LVI);
            }
            ResumeLayout();
        }


        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            //Set Graphic Quality GDI
            e.Graphics.SmoothingMode = SmoothingMode.HighSpeed;
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            //Draw Background
            e.Graphics.FillRectangle(BackgroundBrush, e.Bounds);

            //Draw Outter Selection
            if ((e.ItemState & ListViewItemStates.Selected) != 0)
            {
                //Skin Wide Custom Coloring
                e.Graphics.DrawImage(Skin.explorer_detail_selection_l_c, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
                // The middle strip spans the width minus the two 3-pixel end caps drawn at each
                // side.
                e.Graphics.DrawImage(Skin.explorer_detail_selection_m_c, e.Bounds.X + 3, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
                e.Graphics.DrawImage(Skin.explorer_detail_selection_r_c, e.Bounds.Right - 3, e.Bounds.Y, 3, e.Bounds.Height);
            }

            //Subitem Format - StringFormat
            StringFormat StrFormat = new StringFormat();
            StrFormat.Trimming = StringTrimming.EllipsisCharacter; //[...] trimming
            StrFormat.LineAlignment = StringAlignment.Near;
            StrFormat.Alignment = StringAlignment.Near;
            // Text starts 4 px in and is centred vertically: bounds 20 high and font 14 high give
            // a top offset of 3. Width is the column width minus 5.
            RectangleF StrRect = new RectangleF(e.Bounds.Left + 4, e.Bounds.Top + ((e.Bounds.Height - Skin.IconTitleFont.Height) / 2), Columns[e.ColumnIndex].Width - 5, Skin.IconTitleFont.Height);
            e.Graphics.DrawString(e.Item.Text, Skin.IconTitleFont, Brushes.Black, StrRect, StrFormat);
            StrFormat.Dispose();

            //Call Base Draw SubItem - for Focus Rectangle
            base.OnDrawSubItem(e);
        }
    }
}
//ReSharper restore InconsistentNaming
