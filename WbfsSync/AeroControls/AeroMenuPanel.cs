using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WBFSSync.AeroControls
{
    /// <summary>
    /// A class for a panel that holds all the navigation and tab buttons that the user can see
    /// </summary>
    public class AeroMenuPanel : UserControl
    {
        private IContainer components;

        //List of controls on the right and left sides
        List<Control> LeftControls = new List<Control>();
        List<Control> RightControls = new List<Control>();

        //The sizes of the margins on the left and right sides
        int leftMargin = 4;
        int rightMargin = 4;
        public int LeftMargin
        {
            get { return leftMargin; }
            set { leftMargin = value; OrganizeControls(); }
        }
        public int RightMargin
        {
            get { return rightMargin; }
            set { rightMargin = value; OrganizeControls(); }
        }

        public AeroMenuPanel()
        {
            //initialize
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.AutoScaleMode = AutoScaleMode.Font;
        }

        /// <summary>
        /// Adds a control to the left-hand side
        /// </summary>
        /// <param name="c"></param>
        public void AddControlLeft( Control c )
        {
            this.LeftControls.Add(c);
            // Tag records the side, 0 for left and 1 for right. AeroMenuPanel_SizeChanged unboxes
            // it as int, so buttons must come in through AddControlLeft or AddControlRight.
            c.Tag = 0;
            this.Controls.Add(c);
        }
        /// <summary>
        /// Adds a control to the right-hand side
        /// </summary>
        /// <param name="c"></param>
        public void AddControlRight( Control c )
        {
            this.RightControls.Add(c);
            c.Tag = 1;
            this.Controls.Add(c);
        }

        /// <summary>
        /// Make it not move while updating
        /// </summary>
        public new void SuspendLayout()
        {
            base.SuspendLayout();
            foreach(Control control in this.Controls)
            {
                control.SuspendLayout();
            }
        }

        /// <summary>
        /// Make it move after updating
        /// </summary>
        public new void ResumeLayout()
        {
            base.ResumeLayout();
            foreach (Control control in this.Controls)
            {
                control.ResumeLayout();
            }
        }
        /// <summary>
        /// Set stuff
        /// </summary>
        /// <param name="e"></param>
        protected override void OnControlAdded(ControlEventArgs e)
        {
            // Every added control is pinned 3 pixels from the top. Only AeroMenuButton resizes
            // trigger a reflow.
            e.Control.Top = 3;
            if( e.Control is AeroMenuButton )
            {
                (e.Control as AeroMenuButton).SizeChanged += new EventHandler(AeroMenuPanel_SizeChanged);
            }
            base.OnControlAdded(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            // Left positions are measured from the left edge and do not depend on the panel width,
            // so only the right side moves.
            OrganizeControls(false, true);
            base.OnSizeChanged(e); 
        }

        /// <summary>
        /// Called when a control's size changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AeroMenuPanel_SizeChanged(object sender, EventArgs e)
        {
            // A resized button reflows just its own side.
            OrganizeControls((int)(sender as Control).Tag == 0, (int)(sender as Control).Tag == 1);
        }

        /// <summary>
        /// Called when a control is removed from the list of controls
        /// </summary>
        /// <param name="e"></param>
        protected override void OnControlRemoved(ControlEventArgs e)
        {
            // If the control is in neither list, the Remove call on RightControls simply finds
            // nothing.
            if (this.LeftControls.Contains(e.Control))
            {
                this.LeftControls.Remove(e.Control);
            }
            else
            {
                this.RightControls.Remove(e.Control);
            }
            base.OnControlRemoved(e);
        }
        /// <summary>
        /// Moves the controls around
        /// </summary>
        public void OrganizeControls()
        {
            OrganizeControls(true, true);
        }
        /// <summary>
        /// Moves the controls
        /// </summary>
        /// <param name="left">controls on the left</param>
        /// <param name="right">controls on the right</param>
        public void OrganizeControls(bool left, bool right)
        {
            // This calls the hiding SuspendLayout, which also suspends every child while positions
            // change.
            this.SuspendLayout();
            if( LeftControls.Count > 0 )
            {
                //controls on the left
                if (left)
                {
                    //set the base position to the left margin
                    int pos = leftMargin;
                    // Hidden controls take no space. Margin 4 with widths 60 and 80 gives lefts 4
                    // and 64. Controls touch; no gap is added.
                    for (int i = 0; i < LeftControls.Count; i++)
                    {
                        if( LeftControls[i].Visible )
                        {
                            //set the left position to the base position
                            LeftControls[i].Left = pos;
                            //increase the base position by the width of the control
                            pos += LeftControls[i].Width;
                        }
                    }
                }
            }
            if( RightControls.Count > 0 )
            {
                //controls on the right
                if (right)
                {
                    //set the base position to the width minus the right margin
                    int pos = this.Width - rightMargin;
                    // The first right control added sits furthest right. Width 500, margin 4,
                    // widths 60 and 80 give lefts 436 and 356.
                    for (int i = 0; i < RightControls.Count; i++)
                    {
                        if (RightControls[i].Visible)
                        {
                            //decrease the base position by the width of the control
                            pos -= RightControls[i].Width;
                            //set the left position to the base position
                            RightControls[i].Left = pos;
                        }
                    }
                }
            }
            this.ResumeLayout();
        }
    }
}
