/*
 * An owner-drawn WinForms ListView that paints each item itself in one of several layouts: 48px
 * tiles with text and drive usage bars, 72px cover tiles, a large full-size cover grid, a one-line
 * list, or per-column detail rows. Setting ViewMode, SuspendCoverMode or ForceFullSize maps the
 * chosen mode onto the base View and TileSize, and ForceFullSize overrides the mode in both layout
 * and drawing. Mouse movement records the item under the pointer so the draw routines can paint a
 * hover background, and only the old and new item bounds are repainted. The draw routines cast
 * each item's Tag to TagMetadata, which picks the icon and the text lines, and sorting runs
 * through a nested comparer that reads SortingColumn and Sorting back from the control.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace WBFSSync.AeroControls
{
	/// -----------------------------------------------------------------------------
	/// <summary>
	/// A ListView control with Aero styling
	/// </summary>
	/// -----------------------------------------------------------------------------
	public class ExplorerListView : ListView
	{
		/// <summary>
		/// Starts at Tile, but the base View and TileSize only follow this field once the ViewMode
		/// setter runs, because the constructor does not call OnViewModeChanged.
		/// </summary>
		private ViewMode viewMode = ViewMode.Tile;
		/// <summary>
		/// Tile mode height 60 leaves 6px above and below the 48px icon that DrawTileItem centres.
		/// </summary>
		private Size tileSize_tilemode = new Size(250, 60);
		/// <summary>
		/// Cover mode height 80 leaves 4px above and below the 72px cover that DrawCoverItem
		/// centres.
		/// </summary>
		private Size tileSize_covermode = new Size(250, 80);
		/// <summary>
		/// Full-size cells hold the 160x225 cover drawn 4px from the top, plus one caption line at
		/// the bottom.
		/// </summary>
		private Size tileSize_fullsizemode = new Size(200, 250);

		/// <summary>
		/// When true, Cover mode draws items the way Tile mode does and uses the tile-mode size,
		/// while ViewMode itself stays Cover.
		/// </summary>
		private Boolean suspendCoverMode;

		public Boolean SuspendCoverMode
		{
			get
			{
				return suspendCoverMode;
			}
			set
			{
				suspendCoverMode = value;
				// Reapplies TileSize at once, so toggling this while in Cover mode resizes the
				// tiles.
				OnSuspendCoverModeChanged();
			}
		}

		public ViewMode ViewMode
		{
			get
			{
				return viewMode;
			}
			set
			{
				viewMode = value;
				// Runs on every assignment, even of the same value, so View and TileSize are
				// reapplied and ViewModeChanged is raised each time.
				OnViewModeChanged();
			}
		}


		/// <summary>
		/// Used for every text line after the first in all layouts; it is created once per control
		/// instance.
		/// </summary>
		System.Drawing.SolidBrush GrayBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(109, 109, 109));
		/// <summary>
		/// Last pointer position in client coordinates; (-1,-1) is stored while the pointer is
		/// outside the control.
		/// </summary>
		private Point mousePosition = new Point(-1, -1);
		/// <summary>
		/// Index into Items of the hovered item, or -1; each draw routine compares it with the item
		/// index it is painting.
		/// </summary>
		private int itemUnderMouse = -1;

		public Size TileModeTileSize
		{
			get
			{
				return tileSize_tilemode;
			}
		}

		public Size CoverModeTileSize
		{
			get
			{
				return tileSize_covermode;
			}
		}

		public Size FullSizeModeTileSize
		{
			get
			{
				return tileSize_fullsizemode;
			}
		}

		/// <summary>
		/// When true, items are drawn as large covers whatever ViewMode says.
		/// </summary>
		bool forceFullSize;

		public bool ForceFullSize
		{
			get
			{
				return forceFullSize;
			}
			set
			{
				forceFullSize = value;
				// OnForceFullSize also loads or releases the large cover images, so this setter
				// does more than change a layout.
				OnForceFullSize();
			}
		}

		bool drawCoverShadow;

		public bool DrawCoverShadow
		{
			get
			{
				return drawCoverShadow;
			}
			set
			{
				drawCoverShadow = value;
				// The shadow fits inside the existing item bounds, so a repaint is enough and no
				// layout change is needed.
				this.Invalidate();
			}
		}

		/// <summary>
		/// DoubleBuffered cuts flicker from the many DrawImage calls per item; OwnerDraw routes all
		/// painting to OnDrawItem and OnDrawSubItem.
		/// </summary>
		public ExplorerListView() : base()
		{
			this.DoubleBuffered = true;
			this.OwnerDraw = true;

			// The comparer keeps a reference to this control, so it reads the current
			// SortingColumn and Sorting each time it compares two items.
			comparer = new ListViewItemComparer(this);
			ListViewItemSorter = comparer;
			// The image list holds no images; its 20x20 ImageSize sets the row height in List and
			// Details views, which fits the 16x16 icon drawn at Y+2.
			SmallImageList = new ImageList();
			SmallImageList.ImageSize = new Size(20, 20);
		}

		/// <summary>
		/// Tests against the cached mousePosition with a half-open rectangle: for X=0 and
		/// Width=250, X 249 is inside and 250 is not, so two adjacent items never both match.
		/// </summary>
		public bool CheckMouseIntersection(Rectangle rect)
		{
			return mousePosition.X >= rect.X && mousePosition.X < rect.Right && mousePosition.Y >= rect.Y && mousePosition.Y < rect.Bottom;
		}

		/// <summary>
		/// Reads the live cursor position and converts it to client coordinates, so it also gives a
		/// correct answer outside mouse events, when mousePosition may be stale.
		/// </summary>
		public bool CheckMouseIntersection2(Rectangle rect)
		{
			Point p = this.PointToClient(Control.MousePosition);
			return p.X >= rect.X && p.X < rect.Right && p.Y >= rect.Y && p.Y < rect.Bottom;
		}

		protected override void OnDrawItem(DrawListViewItemEventArgs e)
		{
			// Nearest-neighbour scaling keeps the stretched skin slices sharp and fast to draw.
			e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
			e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
			e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

			bool mouseover = e.ItemIndex == itemUnderMouse;
			// ForceFullSize is checked first and overrides the view mode; Details is not in the
			// switch because its rows are painted cell by cell in OnDrawSubItem.
			if (forceFullSize)
			{
				DrawFullSizeCoverItem(e, mouseover);
			}
			else
			{
				switch (viewMode)
				{
					case ViewMode.Tile:
					{
						DrawTileBackground(e, mouseover);
						DrawTileItem(e, mouseover);
						break;
					}
					case ViewMode.Cover:
					{
						DrawTileBackground(e, mouseover);
						// A suspended cover view keeps the tile background but draws the smaller
						// tile icon and text.
						if (suspendCoverMode)
						{
							DrawTileItem(e, mouseover);
						}
						else
						{
							DrawCoverItem(e, mouseover);
						}
						break;
					}
					case ViewMode.List:
					{
						DrawListItem(e, mouseover);
						break;
					}
				}
			}
			// Called last so that DrawItem event handlers paint over this control's own drawing.
			base.OnDrawItem(e);
		}

		/// <summary>
		/// The ListView raises this in Details view only, once per visible cell of each row.
		/// </summary>
		protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
		{
			e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
			e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
			e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

			bool mouseover = e.ItemIndex == itemUnderMouse;
			DrawDetailsSubItem(e, mouseover);
			base.OnDrawSubItem(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			// Clearing both the position and the index, then invalidating the whole control,
			// removes any hover highlight that was left behind.
			mousePosition = new Point(-1, -1);
			itemUnderMouse = -1;
			this.Invalidate();
			base.OnMouseLeave(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// The base handler runs first, so MouseMove handlers still see the previous
			// itemUnderMouse.
			base.OnMouseMove(e);
			mousePosition = new Point(e.X, e.Y);
			int oldItemUnderMouse = itemUnderMouse;
			itemUnderMouse = -1;
			// Linear scan of every item on each move; the first item whose bounds contain the
			// point wins.
			for (int I = 0; I <= Items.Count - 1; I++)
			{
				if (CheckMouseIntersection(Items[I].Bounds))
				{
					itemUnderMouse = I;
					this.Invalidate(Items[I].Bounds);
					break;
				}
			}
			// Items may have been removed since the last move, so a stale index past the end is
			// dropped instead of being used to read Items.
			if (oldItemUnderMouse >= Items.Count)
			{
				oldItemUnderMouse = -1;
			}
			if (oldItemUnderMouse >= 0)
			{
				this.Invalidate(Items[oldItemUnderMouse].Bounds);
			}
		}

		/// <summary>
		/// Layout: the 48px icon sits 4px from the left and is centred vertically; text starts 54px
		/// in (4 + 48 + 2). For height 60 the icon top is Top + 6.
		/// </summary>
		private void DrawTileItem(DrawListViewItemEventArgs e, bool mouseover)
		{
			int iconpos_x = e.Bounds.Left + 4;
			int iconpos_y = e.Bounds.Top + (e.Bounds.Height - 48) / 2;
			string[] parts = null;
			// The Tag must hold a TagMetadata, or the cast throws and the item is not painted.
			TagMetadata meta = (TagMetadata)e.Item.Tag;
			Image icon = GetTileIconFromMetadata(meta);
			if (icon != null)
			{
				e.Graphics.DrawImage(icon, iconpos_x, iconpos_y, 48, 48);
			}

			// Disc tiles need at least four subitems: line one joins subitem 1 and subitem 0 with
			// a dash, then subitems 2 and 3 follow.
			if (meta.Type == SelectionType.Disc)
			{
				parts = new string[3];
				parts[0] = e.Item.SubItems[1].Text + " - " + e.Item.SubItems[0].Text; // ID + Name
				parts[1] = e.Item.SubItems[2].Text;
				parts[2] = e.Item.SubItems[3].Text;
			}
			else if (meta.Type == SelectionType.Drive)
			{
				IDrive drive = meta.Meta1 as IDrive;
				// A ready drive with nonzero size gets a usage bar unless it is full; any other
				// drive shows only its name.
				if (drive.Ready && drive.Size > 0)
				{
					if (drive.FreeSpace == 0)
					{
						// A full drive (FreeSpace 0) shows two lines and no bar.
						parts = new string[2];
						parts[0] = e.Item.SubItems[0].Text; //name
						parts[1] = e.Item.SubItems[3].Text; //label
					}
					else
					{
						// parts[1] stays null on purpose; the bar is painted at the vertical
						// centre, where that middle row would be.
						parts = new string[3];
						parts[0] = e.Item.SubItems[0].Text; //name
						parts[2] = e.Item.SubItems[3].Text; //label

						// progress bar
						int progresspos_x = 56;
						// The 13px bar is centred then raised 1px: for height 60, (60 - 13) / 2 =
						// 23 by integer division, so the bar top is Top + 22.
						int progresspos_y = e.Bounds.Top + (e.Bounds.Height - 13) / 2 - 1;
					{
						// The bar runs from 56px in to 5px short of the right edge; width 250
						// gives 189. The frame is a 4px left cap, a stretched middle and a 4px
						// right cap.
						int progress_width = e.Bounds.Width - 5 - progresspos_x;
						progresspos_x += e.Bounds.X;
						e.Graphics.DrawImage(Skin.progresscontainer_l, progresspos_x, progresspos_y, 4, 13);
						e.Graphics.DrawImage(Skin.progresscontainer_m, progresspos_x + 4, progresspos_y, progress_width - 8, 13);
						e.Graphics.DrawImage(Skin.progresscontainer_r, progresspos_x + progress_width - 4, progresspos_y, 4, 13);
						if (drive.ReservedSpace > 0)
						{
							// Used plus reserved space is drawn gray first, capped at 100%, so the
							// used bar then covers its start. Size 100, used 40, reserved 30 gives
							// 0.7 * 187 = 130px.
							float percentReserve = Math.Min((float)(drive.UsedSpace + drive.ReservedSpace) / (float)drive.Size, 1f);
							int reserveWidth = (int)(percentReserve * (progress_width - 2));
							e.Graphics.DrawImage(Skin.progressbar_gray, progresspos_x + 1, progresspos_y + 1, reserveWidth, 11);
						}
						if (drive.UsedSpace > 0)
						{
							// This fraction is not capped; 90% or more switches to the red image.
							// Used 95 of 100 gives 0.95 * 187 = 177px in red.
							float percentUse = (float)drive.UsedSpace / (float)drive.Size;
							int useWidth = (int)(percentUse * (progress_width - 2));
							e.Graphics.DrawImage(percentUse >= 0.9 ? Skin.progressbar_red : Skin.progressbar_blue, progresspos_x + 1, progresspos_y + 1, useWidth, 11);
						}
					}
					}
				}
				else
				{
					parts = new string[1];
					parts[0] = e.Item.SubItems[0].Text; //name
				}
			}

			if (parts == null)
			{
				// Other item types show every subitem as its own line.
				parts = new string[e.Item.SubItems.Count]; // default
				for (int I = 0; I < parts.Length; I++)
				{
					parts[I] = e.Item.SubItems[I].Text;
				}
			}


			int texpos_x = 54;
			// Lines are 2px tighter than the font height and the block is centred, then raised
			// 3px. With font height 15, three lines take 39px; for height 60 the block starts at
			// Top + (60 - 39) / 2 - 3 = Top + 7.5.
			int each_lineheight = Skin.IconTitleFont.Height - 2;
			{
				float texpos_y = e.Bounds.Top + (e.Bounds.Height - (each_lineheight * parts.Length)) / 2f - 3f;

			System.Drawing.StringFormat sf = new System.Drawing.StringFormat();
			sf.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
			sf.LineAlignment = System.Drawing.StringAlignment.Near;
			sf.Alignment = System.Drawing.StringAlignment.Near;

			for (int I = 0; I < parts.Length; I++)
			{
				{
					System.Drawing.RectangleF rectText = new RectangleF(e.Bounds.Left + texpos_x, texpos_y + each_lineheight * I, e.Bounds.Width - texpos_x, Skin.IconTitleFont.Height);
					// The first line is the title in black; the rest use the gray brush.
					e.Graphics.DrawString(parts[I], Skin.IconTitleFont, I == 0 ? System.Drawing.Brushes.Black : GrayBrush, rectText, sf);
				}
			}
			sf.Dispose();

			parts = null;
			}
		}

		/// <summary>
		/// Unlike the tile layout, the cover is drawn at its own pixel size, not scaled, and text
		/// starts 78px in with every subitem on its own line.
		/// </summary>
		private void DrawCoverItem(DrawListViewItemEventArgs e, bool mouseover)
		{
			int iconpos_x = e.Bounds.Left + 4;
			int iconpos_y = e.Bounds.Top + (e.Bounds.Height - 72) / 2;

			TagMetadata meta = (TagMetadata)e.Item.Tag;
			// Subitem 1 is passed as the cover code, but only the Disc branch of
			// GetCoverIconFromMetadata uses it.
			Image icon = GetCoverIconFromMetadata(meta, e.Item.SubItems[1].Text);

			if (meta.Type == SelectionType.Disc)
			{
				// Discs move 11px right, and the shadow is drawn 3px up and left before the cover,
				// so the cover sits on top of it.
				iconpos_x += 11;
				if (drawCoverShadow && Skin.cover_shadow != null)
				{
					e.Graphics.DrawImage(Skin.cover_shadow, iconpos_x - 3, iconpos_y - 3, Skin.cover_shadow.Width, Skin.cover_shadow.Height);
				}
			}

			if (icon != null)
			{
				e.Graphics.DrawImage(icon, iconpos_x, iconpos_y, icon.Width, icon.Height);
			}

			int texpos_x = 78;
			int each_lineheight = Skin.IconTitleFont.Height + 1;
			{
				// Lines here are 1px taller than the font and not raised. Font height 15 and four
				// subitems take 64px; for height 80 the block starts at Top + 8.
				float texpos_y = e.Bounds.Top + (e.Bounds.Height - (each_lineheight * e.Item.SubItems.Count)) / 2f;

			System.Drawing.StringFormat sf = new System.Drawing.StringFormat();
			sf.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
			sf.LineAlignment = System.Drawing.StringAlignment.Near;
			sf.Alignment = System.Drawing.StringAlignment.Near;

			for (int I = 0; I < e.Item.SubItems.Count; I++)
			{
				{
					System.Drawing.RectangleF rectText = new RectangleF(e.Bounds.Left + texpos_x, texpos_y + each_lineheight * I, e.Bounds.Width - texpos_x, each_lineheight);
					e.Graphics.DrawString(e.Item.SubItems[I].Text, Skin.IconTitleFont, I == 0 ? System.Drawing.Brushes.Black : GrayBrush, rectText, sf);
				}
			}
			sf.Dispose();
			}
		}

		/// <summary>
		/// Draws the cover at a fixed 160x225, centred across the cell; the cover is looked up by
		/// the item's Text, not by subitem 1.
		/// </summary>
		private void DrawFullSizeCoverItem(DrawListViewItemEventArgs e, bool mouseover)
		{
			DrawTileBackground(e, mouseover);

			if (drawCoverShadow && Skin.cover_shadow_big != null)
			{
				// The 180x245 shadow is shifted 10px up and left of the cover, so it extends 10px
				// past every side. For width 200 the cover starts at Left + 20 and the shadow at
				// Left + 10.
				e.Graphics.DrawImage(Skin.cover_shadow_big, e.Bounds.Left - 10 + (e.Bounds.Width - 160) / 2, e.Bounds.Top + 4 - 10, 180, 245);
			}

			Image img = Covers.GetFullSizeCover(e.Item.Text);
			if (img != null)
			{
				e.Graphics.DrawImage(img, e.Bounds.Left + (e.Bounds.Width - 160) / 2, e.Bounds.Top + 4, 160, 225);
			}

			System.Drawing.StringFormat sf = new System.Drawing.StringFormat();
			sf.Alignment = System.Drawing.StringAlignment.Center;
			{
				// The caption is one centred line placed 2px above the bottom of the cell.
				System.Drawing.RectangleF rectText = new RectangleF(e.Bounds.Left, e.Bounds.Bottom - Skin.IconTitleFont.Height - 2, e.Bounds.Width, Skin.IconTitleFont.Height);
				e.Graphics.DrawString(e.Item.Text, Skin.IconTitleFont, System.Drawing.Brushes.Black, rectText, sf);
			}
			sf.Dispose();
		}

		/// <summary>
		/// Paints a row's highlight as a horizontal three-slice spread over its cells: the first
		/// cell gets the left cap, the last gets the right cap, cells between get only the
		/// stretched middle, and a lone cell gets all three.
		/// </summary>
		private void DrawDetailsSubItem(DrawListViewSubItemEventArgs e, bool mouseover)
		{
			Boolean first = e.ColumnIndex == 0;
			// last is judged by the item's own subitem count, so a row may have fewer subitems
			// than the list has columns.
			Boolean last = e.ColumnIndex == e.Item.SubItems.Count - 1;
			// Text indent: 22px in the first column to clear the 16px icon, 4px elsewhere.
			int startt = 4;

			if (this.Columns.Count == 1 || e.Item.SubItems.Count == 1)
			{
				//only one column
				startt = 22;
				if ((e.ItemState & ListViewItemStates.Selected) != 0)
				{
					// Focused selection uses the _c images, unfocused selection _oc, and hover
					// alone _o.
					if (this.Focused)
					{
						e.Graphics.DrawImage(Skin.explorer_detail_selection_l_c, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
						e.Graphics.DrawImage(Skin.explorer_detail_selection_m_c, e.Bounds.X + 3, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
						e.Graphics.DrawImage(Skin.explorer_detail_selection_r_c, e.Bounds.Right - 3, e.Bounds.Y, 3, e.Bounds.Height);
					}
					else
					{
						e.Graphics.DrawImage(Skin.explorer_detail_selection_l_oc, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
						e.Graphics.DrawImage(Skin.explorer_detail_selection_m_oc, e.Bounds.X + 3, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
						e.Graphics.DrawImage(Skin.explorer_detail_selection_r_oc, e.Bounds.Right - 3, e.Bounds.Y, 3, e.Bounds.Height);
					}
				}
				else if (mouseover)
				{
					e.Graphics.DrawImage(Skin.explorer_detail_selection_l_o, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
					e.Graphics.DrawImage(Skin.explorer_detail_selection_m_o, e.Bounds.X + 3, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
					e.Graphics.DrawImage(Skin.explorer_detail_selection_r_o, e.Bounds.Right - 3, e.Bounds.Y, 3, e.Bounds.Height);
				}
			}
			else if (first)
			{
				startt = 22;
				if ((e.ItemState & ListViewItemStates.Selected) != 0)
				{
					if (this.Focused)
					{
						e.Graphics.DrawImage(Skin.explorer_detail_selection_l_c, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
						// The middle slice runs to the cell's right edge, so it joins the next
						// cell without a gap.
						e.Graphics.DrawImage(Skin.explorer_detail_selection_m_c, e.Bounds.X + 3, e.Bounds.Y, e.Bounds.Width - 3, e.Bounds.Height);
					}
					else
					{
						e.Graphics.DrawImage(Skin.explorer_detail_selection_l_oc, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
						e.Graphics.DrawImage(Skin.explorer_detail_selection_m_oc, e.Bounds.X + 3, e.Bounds.Y, e.Bounds.Width - 3, e.Bounds.Height);
					}
				}
				else if (mouseover)
				{
					e.Graphics.DrawImage(Skin.explorer_detail_selection_l_o, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
					e.Graphics.DrawImage(Skin.explorer_detail_selection_m_o, e.Bounds.X + 3, e.Bounds.Y, e.Bounds.Width - 3, e.Bounds.Height);
				}
			}
			else if (last)
			{
				// Sums the widths of the columns past the item's last subitem so the highlight
				// reaches the last header. With 4 columns and 2 subitems, column 1 is last and the
				// widths of columns 2 and 3 are added.
				int extrawidth = 0;
				for (int I = e.ColumnIndex + 1; I <= Columns.Count - 1; I++)
				{
					extrawidth += Columns[I].Width;
				}

				if ((e.ItemState & ListViewItemStates.Selected) != 0)
				{
					if (this.Focused)
					{
						e.Graphics.DrawImage(Skin.explorer_detail_selection_m_c, e.Bounds.X, e.Bounds.Y, e.Bounds.Width + extrawidth - 3, e.Bounds.Height);
						e.Graphics.DrawImage(Skin.explorer_detail_selection_r_c, e.Bounds.Right + extrawidth - 3, e.Bounds.Y, 3, e.Bounds.Height);
					}
					else
					{
						e.Graphics.DrawImage(Skin.explorer_detail_selection_m_oc, e.Bounds.X, e.Bounds.Y, e.Bounds.Width + extrawidth - 3, e.Bounds.Height);
						e.Graphics.DrawImage(Skin.explorer_detail_selection_r_oc, e.Bounds.Right + extrawidth - 3, e.Bounds.Y, 3, e.Bounds.Height);
					}
				}
				else if (mouseover)
				{
					e.Graphics.DrawImage(Skin.explorer_detail_selection_m_o, e.Bounds.X, e.Bounds.Y, e.Bounds.Width + extrawidth - 3, e.Bounds.Height);
					e.Graphics.DrawImage(Skin.explorer_detail_selection_r_o, e.Bounds.Right + extrawidth - 3, e.Bounds.Y, 3, e.Bounds.Height);
				}
			}
			else
			{
				if ((e.ItemState & ListViewItemStates.Selected) != 0)
				{
					if (this.Focused)
					{
						e.Graphics.DrawImage(Skin.explorer_detail_selection_m_c, e.Bounds.X, e.Bounds.Y, e.Bounds.Width, e.Bounds.Height);
					}
					else
					{
						e.Graphics.DrawImage(Skin.explorer_detail_selection_m_oc, e.Bounds.X, e.Bounds.Y, e.Bounds.Width, e.Bounds.Height);
					}
				}
				else if (mouseover)
				{
					e.Graphics.DrawImage(Skin.explorer_detail_selection_m_o, e.Bounds.X, e.Bounds.Y, e.Bounds.Width, e.Bounds.Height);
				}
			}

			if (first)
			{
				// Only the first cell draws the icon, at X+4, Y+2, inside the 22px indent.
				TagMetadata meta = (TagMetadata)e.Item.Tag;
				Image icon = GetSmallIconFromMetadata(meta);
				if (icon != null)
				{
					e.Graphics.DrawImage(icon, e.Bounds.X + 4, e.Bounds.Y + 2, 16, 16);
				}
			}

			// Empty cells skip text drawing and the StringFormat allocation.
			if (e.SubItem.Text != "")
			{
				System.Drawing.StringFormat sf = new System.Drawing.StringFormat();
				sf.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
				sf.LineAlignment = System.Drawing.StringAlignment.Near;
				sf.Alignment = System.Drawing.StringAlignment.Near;
				{
					// Width comes from the column header minus the indent, and the line is centred
					// vertically in the row.
					System.Drawing.RectangleF rectText = new RectangleF(e.Bounds.Left + startt, e.Bounds.Top + (e.Bounds.Height - Skin.IconTitleFont.Height) / 2, Columns[e.ColumnIndex].Width - startt, Skin.IconTitleFont.Height);
					e.Graphics.DrawString(e.SubItem.Text, Skin.IconTitleFont, first ? System.Drawing.Brushes.Black : GrayBrush, rectText, sf);
				}
				sf.Dispose();
			}
		}

		/// <summary>
		/// List view rows get the same three-slice highlight across the full item bounds, then the
		/// small icon and only the item Text.
		/// </summary>
		private void DrawListItem(DrawListViewItemEventArgs e, bool mouseover)
		{
			int startt = 22;

			if ((e.State & ListViewItemStates.Selected) != 0)
			{
				if (this.Focused)
				{
					e.Graphics.DrawImage(Skin.explorer_detail_selection_l_c, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
					e.Graphics.DrawImage(Skin.explorer_detail_selection_m_c, e.Bounds.X + 3, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
					e.Graphics.DrawImage(Skin.explorer_detail_selection_r_c, e.Bounds.Right - 3, e.Bounds.Y, 3, e.Bounds.Height);
				}
				else
				{
					e.Graphics.DrawImage(Skin.explorer_detail_selection_l_oc, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
					e.Graphics.DrawImage(Skin.explorer_detail_selection_m_oc, e.Bounds.X + 3, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
					e.Graphics.DrawImage(Skin.explorer_detail_selection_r_oc, e.Bounds.Right - 3, e.Bounds.Y, 3, e.Bounds.Height);
				}
			}
			else if (mouseover)
			{
				e.Graphics.DrawImage(Skin.explorer_detail_selection_l_o, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
				e.Graphics.DrawImage(Skin.explorer_detail_selection_m_o, e.Bounds.X + 3, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
				e.Graphics.DrawImage(Skin.explorer_detail_selection_r_o, e.Bounds.Right - 3, e.Bounds.Y, 3, e.Bounds.Height);
			}

			TagMetadata meta = (TagMetadata)e.Item.Tag;
			Image icon = GetSmallIconFromMetadata(meta);
			if (icon != null)
			{
				e.Graphics.DrawImage(icon, e.Bounds.X + 4, e.Bounds.Y + 2, 16, 16);
			}

			if (e.Item.Text != "")
			{
				System.Drawing.StringFormat sf = new System.Drawing.StringFormat();
				sf.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
				sf.LineAlignment = System.Drawing.StringAlignment.Near;
				sf.Alignment = System.Drawing.StringAlignment.Near;
				{
					System.Drawing.RectangleF rectText = new RectangleF(e.Bounds.Left + startt, e.Bounds.Top + (e.Bounds.Height - Skin.IconTitleFont.Height) / 2, e.Bounds.Width - startt, Skin.IconTitleFont.Height);
					e.Graphics.DrawString(e.Item.Text, Skin.IconTitleFont, System.Drawing.Brushes.Black, rectText, sf);
				}
				sf.Dispose();
			}
		}

		/// <summary>
		/// Vertical three-slice: a 3px top strip, a stretched middle and a 3px bottom strip, chosen
		/// from the same focused, unfocused and hover image sets.
		/// </summary>
		private void DrawTileBackground(DrawListViewItemEventArgs e, bool mouseover)
		{
			if ((e.State & ListViewItemStates.Selected) != 0)
			{
				if (this.Focused)
				{
					e.Graphics.DrawImage(Skin.explorer_tile_selection_t_c, e.Bounds.X, e.Bounds.Y, e.Bounds.Width, 3);
					e.Graphics.DrawImage(Skin.explorer_tile_selection_m_c, e.Bounds.X, e.Bounds.Y + 3, e.Bounds.Width, e.Bounds.Height - 6);
					e.Graphics.DrawImage(Skin.explorer_tile_selection_b_c, e.Bounds.X, e.Bounds.Bottom - 3, e.Bounds.Width, 3);
				}
				else
				{
					e.Graphics.DrawImage(Skin.explorer_tile_selection_t_oc, e.Bounds.X, e.Bounds.Y, e.Bounds.Width, 3);
					e.Graphics.DrawImage(Skin.explorer_tile_selection_m_oc, e.Bounds.X, e.Bounds.Y + 3, e.Bounds.Width, e.Bounds.Height - 6);
					e.Graphics.DrawImage(Skin.explorer_tile_selection_b_oc, e.Bounds.X, e.Bounds.Bottom - 3, e.Bounds.Width, 3);
				}
			}
			else if (mouseover)
			{
				e.Graphics.DrawImage(Skin.explorer_tile_selection_t_o, e.Bounds.X, e.Bounds.Y, e.Bounds.Width, 3);
				e.Graphics.DrawImage(Skin.explorer_tile_selection_m_o, e.Bounds.X, e.Bounds.Y + 3, e.Bounds.Width, e.Bounds.Height - 6);
				e.Graphics.DrawImage(Skin.explorer_tile_selection_b_o, e.Bounds.X, e.Bounds.Bottom - 3, e.Bounds.Width, 3);
			}
		}

		/// <summary>
		/// Returns the 16x16 icon for the item type; any type without a case gets the file icon.
		/// </summary>
		public static Image GetSmallIconFromMetadata(TagMetadata metadata)
		{
			switch (metadata.Type)
			{
				case SelectionType.Folder:
					return Skin.icon_16x16_folder;
				case SelectionType.File:
					return Skin.icon_16x16_file;
				case SelectionType.Rar:
					return Skin.icon_16x16_zip;
				case SelectionType.Iso:
					return Skin.icon_16x16_iso;
				case SelectionType.Disc:
					return Skin.icon_16x16_disc;
				case SelectionType.Drive:
					// Drive checks run in order, so a WBFS drive gets the WBFS icon even if it is
					// also removable; removable drives whose names start with A or B get the
					// floppy icon.
					IDrive drive = metadata.Meta1 as IDrive;
					if (drive == null)
					{
						return Skin.icon_16x16_harddrive;
					}
					else if (drive.Is(DriveFlags.WBFS))
					{
						return Skin.icon_16x16_wbfsdrive;
					}
					else if (drive.Is(DriveFlags.Removable))
					{
						if (drive.Name.StartsWith("A") || drive.Name.StartsWith("B")) //also for a and b...
						{
							return Skin.icon_16x16_floppydrive;
						}
						else
						{
							return Skin.icon_16x16_usbdrive;
						}
					}
					else if (drive.Is(DriveFlags.Network))
					{
						return Skin.icon_16x16_windrive;
					}
					else if (drive.Is(DriveFlags.CDROM))
					{
						if (drive.Ready)
						{
							return Skin.icon_16x16_cddrive_full;
						}
						else
						{
							return Skin.icon_16x16_cddrive;
						}
					}
					return Skin.icon_16x16_harddrive;
			}
			return Skin.icon_16x16_file;
		}

		/// <summary>
		/// The same drive chain as the Drive case above, for callers that already hold an IDrive;
		/// null gives the hard-drive icon.
		/// </summary>
		public static Image GetSmallDriveIcon(IDrive drive)
		{
			if (drive == null)
			{
				return Skin.icon_16x16_harddrive;
			}
			else if (drive.Is(DriveFlags.WBFS))
			{
				return Skin.icon_16x16_wbfsdrive;
			}
			else if (drive.Is(DriveFlags.Removable))
			{
				if (drive.Name.StartsWith("A") || drive.Name.StartsWith("B")) //also for a and b...
				{
					return Skin.icon_16x16_floppydrive;
				}
				else
				{
					return Skin.icon_16x16_usbdrive;
				}
			}
			else if (drive.Is(DriveFlags.Network))
			{
				return Skin.icon_16x16_windrive;
			}
			else if (drive.Is(DriveFlags.CDROM))
			{
				if (drive.Ready)
				{
					return Skin.icon_16x16_cddrive_full;
				}
				else
				{
					return Skin.icon_16x16_cddrive;
				}
			}
			return Skin.icon_16x16_harddrive;
		}

		/// <summary>
		/// Drives have no case here and get the 72px file icon; discs return whatever
		/// Covers.GetCover gives for the code.
		/// </summary>
		public static Image GetCoverIconFromMetadata(TagMetadata metadata, string code)
		{
			switch (metadata.Type)
			{
				case SelectionType.Folder:
					return Skin.icon_72x72_folder;
				case SelectionType.File:
					return Skin.icon_72x72_file;
				case SelectionType.Rar:
					return Skin.icon_72x72_zip;
				case SelectionType.Iso:
					return Skin.icon_72x72_iso;
				case SelectionType.Disc:
					return Covers.GetCover(code, true);
			}
			return Skin.icon_72x72_file;
		}

		/// <summary>
		/// Tile icons are 48px; unlike the 16px chain, drive names starting with B get a separate
		/// big-floppy icon.
		/// </summary>
		public static Image GetTileIconFromMetadata(TagMetadata metadata)
		{
			switch (metadata.Type)
			{
				case SelectionType.Folder:
					return Skin.icon_48x48_folder;
				case SelectionType.File:
					return Skin.icon_48x48_file;
				case SelectionType.Rar:
					return Skin.icon_48x48_zip;
				case SelectionType.Iso:
					return Skin.icon_48x48_iso;
				case SelectionType.Disc:
					// Meta1 is unboxed as a DiscRegion here; any value other than the three named
					// regions gets the unknown-region icon.
					switch ((DiscRegion)metadata.Meta1)
					{
						case DiscRegion.Japan:
							return Skin.icon_48x48_wiidisc_jap;
						case DiscRegion.USA:
							return Skin.icon_48x48_wiidisc_usa;
						case DiscRegion.Europe:
							return Skin.icon_48x48_wiidisc_eur;
						default:
							return Skin.icon_48x48_wiidisc_unk;
					}
				case SelectionType.Drive:

					IDrive drive = metadata.Meta1 as IDrive;
					if (drive == null)
					{
						return Skin.icon_48x48_harddrive;
					}
					else if (drive.Is(DriveFlags.WBFS))
					{
						return Skin.icon_48x48_wbfsdrive;
					}
					else if (drive.Is(DriveFlags.Removable))
					{
						if (drive.Name.StartsWith("A"))
						{
							return Skin.icon_48x48_floppydrive;
						}
						else if (drive.Name.StartsWith("B"))
						{
							return Skin.icon_48x48_bigfloppydrive;
						}
						else
						{
							return Skin.icon_48x48_usbdrive;
						}
					}
					else if (drive.Is(DriveFlags.Network))
					{
						return Skin.icon_48x48_windrive;
					}
					else if (drive.Is(DriveFlags.CDROM))
					{
						if (drive.Ready)
						{
							return Skin.icon_48x48_cddrive_full;
						}
						else
						{
							return Skin.icon_48x48_cddrive;
						}
					}
					return Skin.icon_48x48_harddrive;
			}
			return Skin.icon_48x48_file;
		}

		/// <summary>
		/// Only TileSize changes; View is left alone. Clearing the suspension restores the cover
		/// size only while in Cover mode.
		/// </summary>
		private void OnSuspendCoverModeChanged()
		{
			if (suspendCoverMode)
			{
				this.TileSize = tileSize_tilemode;
			}
			else if (this.ViewMode == ViewMode.Cover)
			{
				this.TileSize = tileSize_covermode;
			}
		}

		private void OnViewModeChanged()
		{
			// ForceFullSize keeps the Tile view and leaves its 200x250 TileSize in place.
			if (this.ViewMode == ViewMode.Tile || forceFullSize)
			{
				this.View = View.Tile;
				if (!forceFullSize)
				{
					this.TileSize = tileSize_tilemode;
				}
			}
			else if (this.ViewMode == ViewMode.Cover)
			{
				this.View = View.Tile;
				// While cover mode is suspended, TileSize stays at the tile-mode size that
				// OnSuspendCoverModeChanged set.
				if (!suspendCoverMode)
				{
					this.TileSize = tileSize_covermode;
				}
			}
			else if (this.ViewMode == ViewMode.Details)
			{
				this.View = View.Details;
			}
			else if (this.ViewMode == ViewMode.List)
			{
				this.View = View.List;
			}

			if (viewModeChanged != null)
			{
				// The event is raised with null EventArgs, so handlers must not read the args.
				viewModeChanged(this, null);
			}
		}

		private void OnForceFullSize()
		{
			// Enabling switches to the Tile view at 200x250 and loads the large covers that
			// DrawFullSizeCoverItem reads.
			if (forceFullSize)
			{
				this.View = View.Tile;
				this.TileSize = tileSize_fullsizemode;
				Covers.LoadFullSizeCovers();
			}
			else
			{
				// forceFullSize is already false here, so painting no longer asks for large covers
				// once they are disposed, and the layout comes back from ViewMode.
				OnViewModeChanged();
				Covers.DisposeFullSizeCovers();
			}
		}

		private void OnTileSizeChanged()
		{
		}

		/// <summary>
		/// Compares two ListViewItems by the text in SortingColumn, using culture-aware
		/// String.Compare and swapping the arguments for descending order.
		/// </summary>
		class ListViewItemComparer : System.Collections.IComparer
		{
			ExplorerListView parent;
			public ListViewItemComparer(ExplorerListView p)
			{
				parent = p;
			}

			public int Compare(object x, object y)
			{
				string a = "";
				string b = "";
				int select = parent.SortingColumn;

				ListViewItem itemx = (ListViewItem)x;
				ListViewItem itemy = (ListViewItem)y;

				// An item without the sorting column compares as an empty string, so in ascending
				// order it sorts before items that have text.
				if (itemx.SubItems.Count > select)
				{
					// Drive rows in column 0 sort by the item's Name rather than its shown text;
					// the Tag is cast only in this case.
					if (select == 0 && ((TagMetadata)itemx.Tag).Type == SelectionType.Drive)
					{
						a = itemx.Name;
					}
					else
					{
						a = itemx.SubItems[select].Text;
					}
				}
				if (itemy.SubItems.Count > select)
				{
					if (select == 0 && ((TagMetadata)itemy.Tag).Type == SelectionType.Drive)
					{
						b = itemy.Name;
					}
					else
					{
						b = itemy.SubItems[select].Text;
					}
				}

				if (parent.Sorting == SortOrder.Ascending)
				{
					return String.Compare(a, b);
				}
				else
				{
					return String.Compare(b, a);
				}
			}
		}


		/// <summary>
		/// Backing delegate for ViewModeChanged; the Synchronized accessors lock the instance while
		/// handlers are added or removed.
		/// </summary>
		private System.EventHandler viewModeChanged;
		public event System.EventHandler ViewModeChanged
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				viewModeChanged += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				viewModeChanged -= value;
			}
		}
		private ListViewItemComparer comparer;
		private int sortingColumn;

		/// <summary>
		/// Each assignment, even of the same column, re-sorts at once using the current Sorting
		/// value.
		/// </summary>
		public int SortingColumn
		{
			get
			{
				return sortingColumn;
			}
			set
			{
				sortingColumn = value;
				Sort();
			}
		}
	}
}
