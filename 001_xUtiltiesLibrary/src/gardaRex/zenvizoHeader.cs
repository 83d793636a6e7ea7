/*
 * Builds a custom title bar, and optionally a branded header strip, on a WinForms form entirely in
 * code. The main constructor strips the form's native caption and buttons and loads the icons. It
 * calls header() when showHeader is true, always calls titleBar(), then wires dragging and the
 * optional button handlers. titleBar() places a top-docked panel inside the supplied container,
 * with the icon and title on the left and help, minimize and close on the right. header() adds a
 * logo, two thin line buttons, a square accent button and a label directly to the form, sized from
 * the form's width. The shorter constructors supply default close, minimize and help handlers.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using ZenbeRel;
using utilsNameSpace;
using utilsNameSpace.help;

namespace gardaRex
{
    class zenvizoHeader
    {
        /// <summary>
        /// The form being decorated; the constructor changes its border, caption and icon, and the
        /// drag handlers move it.
        /// </summary>
        Form f;
        /// <summary>
        /// Container that receives the title bar; the default close and minimize handlers assume it
        /// sits directly on the form.
        /// </summary>
        Panel pan;
        Image icon;
        string title;
        
        /// <summary>
        /// Created by titleBar() and docked to the top of pan.
        /// </summary>
        public Panel panelTitleBar { get; set; }
        Button btnLogo;
        Button line1;
        Button btnHidden;
        Button line2;
        Label lblTrusted;
        Panel panel7;
        Button btnIcon;
        Label lblTitle;
        Panel panelHelpMinimizeClose;
        Button btnClose;
        Button btnHelp;
        Button btnMin;




        /// <summary>
        /// A null handler when the main constructor runs hides that button, except btnHidden, which
        /// stays as header() left it.
        /// </summary>
        Action<object, EventArgs> btnHelp_Click;
        Action<object, EventArgs> btnMin_Click;
        Action<object, EventArgs> btnClose_Click;
        Action<object, EventArgs> btnHidden_Click;
        private bool showHeader;

        /// <summary>
        /// Walks up four parents: button, then panelHelpMinimizeClose, then panelTitleBar, then
        /// pan, then the form. If pan is nested deeper, the cast yields null and the call throws.
        /// </summary>
        private void btnClose_ClickCommon(object sender, EventArgs e) { (((sender as System.Windows.Forms.Control).Parent.Parent.Parent.Parent) as System.Windows.Forms.Form).Close(); }

        private void btnMin_ClickCommon(object sender, EventArgs e) { (((sender as System.Windows.Forms.Control).Parent.Parent.Parent.Parent) as System.Windows.Forms.Form).WindowState = FormWindowState.Minimized; }

        /// <summary>
        /// Passes help.showHelp a web-search URL built from the escaped title; a null title gives
        /// an empty query.
        /// </summary>
        private void btnHelp_ClickCommon(object sender, EventArgs e) { help.showHelp("https://www.google.com/search?q="+Uri.EscapeDataString(title ?? ""), false); }

        /// <summary>
        /// Subscribes the handler and forces the button visible again, undoing the hiding done in
        /// the main constructor.
        /// </summary>
        private void wireCommon(Button b, Action<object, EventArgs> a) { b.Click += new System.EventHandler(a); b.Visible = true; }

        /// <summary>
        /// Cursor position, relative to the pressed control, captured on mouse-down.
        /// </summary>
        private Point startPoint = new Point(0, 0);
        private bool drag;

        /// <summary>
        /// Chains with no handlers, so the main constructor first hides help, minimize and close.
        /// The body then assigns the default handlers and re-shows all three through wireCommon.
        /// </summary>
        public zenvizoHeader(Form f, Panel pan, string title) : this(f, pan, null, title) { btnClose_Click = btnClose_ClickCommon; btnHelp_Click = btnHelp_ClickCommon; btnMin_Click = btnMin_ClickCommon; wireCommon(btnClose, btnClose_Click); wireCommon(btnHelp, btnHelp_Click); wireCommon(btnMin, btnMin_Click); }

        /// <summary>
        /// The caller's help handler is attached by the main constructor. Only close and minimize
        /// get the defaults afterwards.
        /// </summary>
        public zenvizoHeader(Form f, Panel pan, string title, Action<object, EventArgs> btnHelp_Click) : this(f, pan, null, title, false, null, btnHelp_Click) { btnClose_Click = btnClose_ClickCommon; btnMin_Click = btnMin_ClickCommon; wireCommon(btnClose, btnClose_Click); wireCommon(btnMin, btnMin_Click); }

        public zenvizoHeader(Form f, Panel pan, Image icon, string title, bool showHeader = false, Action<object, EventArgs> btnClose_Click = null, Action<object, EventArgs> btnHelp_Click = null, Action<object, EventArgs> btnMin_Click = null, Action<object, EventArgs> btnHidden_Click = null)
        {
            this.f = f;
            this.f.MinimizeBox = false;
            this.f.MaximizeBox = false;

            // Clearing the text and the control box removes the native caption buttons, so the
            // drawn title bar is the only window control.
            this.f.Text = null;
            this.f.ControlBox = false;
            this.f.SizeGripStyle= SizeGripStyle.Hide;
            f.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            f.Icon = (Icon)res.obj("zenvizo1");
            this.pan = pan;
            if (icon == null)
            {
                this.icon = (Image)res.obj("ZenvizoBlue_V24X24");
            }
            else
            {
                this.icon = icon;
            }
            this.title = title;
            this.showHeader = showHeader;
            this.btnHelp_Click = btnHelp_Click;
            this.btnMin_Click = btnMin_Click;
            this.btnClose_Click = btnClose_Click;
            this.btnHidden_Click = btnHidden_Click;
            // header() runs first and reads f.Width, so the form should already have its final
            // width. The controls it adds keep those sizes and positions if the form is resized
            // later.
            if (showHeader)
                header();
            titleBar();

            // Must follow titleBar(), which creates lblTitle; setting the text earlier would
            // dereference null.
            lblTitle.Text = title ;

            panelTitleBar.MouseDown += Title_MouseDown;
            panelTitleBar.MouseMove += Title_MouseMove;
            panelTitleBar.MouseUp += Title_MouseUp;
            // The label also gets the drag handlers so that pressing on the title text moves the
            // form too.
            lblTitle.MouseDown += Title_MouseDown;
            lblTitle.MouseMove += Title_MouseMove;
            lblTitle.MouseUp += Title_MouseUp;
            
            if (this.btnHelp_Click != null) { btnHelp.Click += new System.EventHandler(btnHelp_Click); } else { btnHelp.Visible = false; }
            if (this.btnMin_Click != null) {  btnMin.Click += new System.EventHandler(btnMin_Click); } else { btnMin.Visible = false; }
            if (this.btnClose_Click != null) {  btnClose.Click += new System.EventHandler(btnClose_Click); } else { btnClose.Visible = false; }
            // btnHidden is wired only when a handler is given and is never hidden here.
            if (this.btnHidden_Click != null) {  btnHidden.Click += new System.EventHandler(btnHidden_Click); }
        }

        private void Title_MouseUp(object sender, MouseEventArgs e)
        {
            drag = false;
        }

        private void Title_MouseDown(object sender, MouseEventArgs e)
        {
            startPoint = e.Location;
            drag = true;
        }

        private void Title_MouseMove(object sender, MouseEventArgs e)
        {
            // Trace: with startPoint (10,5), an event at (30,8) and the form's client origin at
            // screen (100,200), p is (130,208) and the form moves to (120,203).
            if (drag)
            {
                Point newPoint = new Point(e.X, e.Y);
                Point p = f.PointToScreen(newPoint);
                Point y = new Point(p.X - startPoint.X, p.Y - startPoint.Y);
                f.Location = y;
            }

        }        
        /// <summary>
        /// Adds its controls to the form itself, not to pan. Their positions are absolute pixels,
        /// with the vertical layout starting at y 28.
        /// </summary>
        private void header()
        {
            
            btnLogo = new System.Windows.Forms.Button();
            line1 = new System.Windows.Forms.Button();
            btnHidden = new System.Windows.Forms.Button();
            line2 = new System.Windows.Forms.Button();
            lblTrusted = new System.Windows.Forms.Label();

            btnLogo.BackColor = System.Drawing.Color.Transparent;
            btnLogo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            // A button with DialogResult set closes a modally shown form when clicked, so clicking
            // the logo returns Cancel from ShowDialog.
            btnLogo.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnLogo.FlatAppearance.BorderSize = 0;
            btnLogo.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            btnLogo.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            btnLogo.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnLogo.Location = new System.Drawing.Point(2, ( 28) );
            btnLogo.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnLogo.Name = "btnLogo";
            btnLogo.Size = new System.Drawing.Size(224, 56);
            btnLogo.TabIndex = 23;
            btnLogo.TabStop = false;
            btnLogo.UseVisualStyleBackColor = false;
            
                btnLogo.Image = (Image)res.Bmp("zenvizoSplash");
            // line1
            line1 .FlatAppearance.BorderColor = configWinForm.colorZenvizoHeaderGreyeLine;
            line1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            line1.Location = new System.Drawing.Point(2, (83));
            line1.Margin = new System.Windows.Forms.Padding(0);
            line1.Size = new System.Drawing.Size(250, 2);
            line1 .UseVisualStyleBackColor = true;
            // button3
            btnHidden.BackColor = configWinForm.colorZenvizoHeaderBlueLine;
            btnHidden.FlatAppearance.BorderColor = configWinForm.colorZenvizoHeaderGreyeLine;
            btnHidden.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnHidden.FlatAppearance.MouseOverBackColor = configWinForm.colorZenvizoHeaderBlueLine;
            btnHidden.ForeColor = System.Drawing.Color.Transparent;
            btnHidden.Size = new System.Drawing.Size(37, 37);
            // line1 is at (2,83) with size 250×2, so its Right is 252 and its Bottom is 85. That
            // puts this 37×37 button at (252,48), its bottom flush with the line.
            btnHidden.Location = new System.Drawing.Point((line1.Right), line1.Bottom - btnHidden.Height );
            btnHidden.Margin = new System.Windows.Forms.Padding(0);
            btnHidden.Name = "zenvizoHeader.button3";
            btnHidden .UseVisualStyleBackColor = false;
            // line2
            line2 .FlatAppearance.BorderColor = configWinForm.colorZenvizoHeaderGreyeLine;
            line2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            // Spans from btnHidden's right edge (289) to 2 px short of the form's width, along
            // btnHidden's top. For a 600-wide form the width is 309, at y 48.
            line2.Size = new System.Drawing.Size(f.Width - btnHidden.Right - 2, 2);
            line2.Location = new System.Drawing.Point( btnHidden.Right , btnHidden.Top);
            line2.Margin = new System.Windows.Forms.Padding(0);
            line2.TabIndex = 33;
            line2.UseVisualStyleBackColor = false;
            // lblTrusted
            lblTrusted.AutoSize = false;
            lblTrusted.Font = new System.Drawing.Font("Arial Unicode MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            lblTrusted.ForeColor = configWinForm.colorZenvizoHeaderBlueText;
            // The right edge lands at f.Width - 5, and the label sits 22 px above line2, at y 26.
            lblTrusted.Location = new System.Drawing.Point( (f.Width)-200,line2.Top - 22);
            lblTrusted.Name = "zenvizoHeader.lblTrusted";
            lblTrusted.TextAlign = System.Drawing.ContentAlignment.TopRight;
            lblTrusted.Size = new System.Drawing.Size(195, 23);
            lblTrusted.Margin = new System.Windows.Forms.Padding(0);
            lblTrusted.Padding = new System.Windows.Forms.Padding(0);
            lblTrusted.BackColor= Color.Transparent;
            lblTrusted.Text = res.Str("trusted");

            f.Controls.Add(btnLogo);
            f.Controls.Add(line1);
            f.Controls.Add(line2);
            f.Controls.Add(btnHidden);

            f.Controls.Add(lblTrusted);
            // Each BringToFront puts a control on top, so the last call wins: line2 ends
            // frontmost, then btnHidden, line1, btnLogo and lblTrusted.
            lblTrusted.BringToFront();
            btnLogo.BringToFront();
            line1.BringToFront();
            btnHidden.BringToFront();
            line2.BringToFront();

        }
        /// <summary>
        /// Builds the control tree with layout suspended so positions are not recalculated after
        /// every property change. Layout resumes only after the tree is added to pan.
        /// </summary>
        private void titleBar()
        {
            panelTitleBar= new System.Windows.Forms.Panel();
            panel7= new System.Windows.Forms.Panel();
            btnIcon= new System.Windows.Forms.Button();
            lblTitle = new System.Windows.Forms.Label();
            panelHelpMinimizeClose= new System.Windows.Forms.Panel();
            btnClose= new System.Windows.Forms.Button();
            btnHelp= new System.Windows.Forms.Button();
            btnMin= new System.Windows.Forms.Button();
            panelTitleBar.SuspendLayout();
            panel7.SuspendLayout();
            panelHelpMinimizeClose.SuspendLayout();
            panelTitleBar.Controls.Add(panel7);
            panelTitleBar.Controls.Add(panelHelpMinimizeClose);
            // Top docking overrides the Location and the 800 width, so the bar spans pan's width
            // at 25 px high.
            panelTitleBar.Dock = System.Windows.Forms.DockStyle.Top;
            panelTitleBar.Location = new System.Drawing.Point(3, 3);

            panelTitleBar.Name = "panelTitleBar";
            panelTitleBar.Size = new System.Drawing.Size(800, 25);
            panelTitleBar.TabIndex = 27;            
            // panel7
            
            panel7.AutoSize = true;
            panel7.Controls.Add(btnIcon);
            panel7.Controls.Add(lblTitle);
            // Left-docked and auto-sized, so this panel grows with the title text.
            panel7.Dock = System.Windows.Forms.DockStyle.Left;
            panel7.Location = new System.Drawing.Point(0, 0);
            panel7.Margin = new System.Windows.Forms.Padding(0, 0, 5, 0);
            panel7.Name = "panel7";
            panel7.Size = new System.Drawing.Size(74, 25);
            panel7.TabIndex = 36;
            // btnIcon
            btnIcon.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            btnIcon.Dock = System.Windows.Forms.DockStyle.Left;
            btnIcon.FlatAppearance.BorderSize = 0;
            btnIcon.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnIcon.Location = new System.Drawing.Point(0, 0);
            btnIcon.Margin = new System.Windows.Forms.Padding(0);
            btnIcon.Name = "btnIcon";
            btnIcon.Size = new System.Drawing.Size(25, 25);
            btnIcon.TabIndex = 147;
            btnIcon.UseVisualStyleBackColor = true;
            // lblTitle
            lblTitle.AutoSize = true;
            // The label is docked right within panel7, and btnIcon is docked left, so the icon
            // sits left of the title.
            lblTitle.Dock = System.Windows.Forms.DockStyle.Right;
            lblTitle.Location = new System.Drawing.Point(25, 0);
            lblTitle.Margin = new System.Windows.Forms.Padding(0);
            lblTitle.Font = configWinForm.font10;
            lblTitle.Name = "lblTitle";
            lblTitle.Padding = new System.Windows.Forms.Padding(0, 3, 0, 0);
            lblTitle.Size = new System.Drawing.Size(49, 20);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "lblTitle";
            // panelHelpMinimizeClose
            panelHelpMinimizeClose.AutoSize = true;
            panelHelpMinimizeClose.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            panelHelpMinimizeClose.Controls.Add(btnClose);
            panelHelpMinimizeClose.Controls.Add(btnHelp);
            panelHelpMinimizeClose.Controls.Add(btnMin);
            // Right-docked, with GrowAndShrink sizing, so the group hugs the right edge and fits
            // its buttons. The x positions give the order help (29), minimize (53), close (75).
            panelHelpMinimizeClose.Dock = System.Windows.Forms.DockStyle.Right;
            panelHelpMinimizeClose.Location = new System.Drawing.Point(699, 0);
            panelHelpMinimizeClose.Margin = new System.Windows.Forms.Padding(0, 10, 0, 0);
            panelHelpMinimizeClose.Name = "panelHelpMinimizeCancel";
            panelHelpMinimizeClose.Padding = new System.Windows.Forms.Padding(0, 0, 10, 0);
            panelHelpMinimizeClose.Size = new System.Drawing.Size(101, 25);
            panelHelpMinimizeClose.TabIndex = 146;
            // btnClose
            btnClose.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnClose.Location = new System.Drawing.Point(75, 3);
            btnClose.Margin = new System.Windows.Forms.Padding(0);
            btnClose.Name = "btnCancel";
            btnClose.Size = new System.Drawing.Size(16, 16);

            btnClose.TabIndex = 143;
            btnClose.UseVisualStyleBackColor = true;
            // btnHelp
            btnHelp.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            btnHelp.FlatAppearance.BorderSize = 0;
            btnHelp.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnHelp.Location = new System.Drawing.Point(29, 3);
            btnHelp.Margin = new System.Windows.Forms.Padding(0);
            btnHelp.Name = "btnHelp";
            btnHelp.Size = new System.Drawing.Size(16, 16);
            btnHelp.TabIndex = 144;
            btnHelp.UseVisualStyleBackColor = true;
            // btnMin
            btnMin.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            btnMin.FlatAppearance.BorderSize = 0;
            btnMin.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnMin.Location = new System.Drawing.Point(53, 3);
            btnMin.Margin = new System.Windows.Forms.Padding(0);
            btnMin.Name = "btnMin";
            btnMin.Size = new System.Drawing.Size(16, 16);
            btnMin.TabIndex = 145;
            // The "X" text is cleared later in this method, once the icon image is assigned.
            btnMin.Text = "X";
            btnMin.UseVisualStyleBackColor = true;

            // Added after full configuration; layout for the three panels resumes only after this.
            pan.Controls.Add(panelTitleBar);
            panelTitleBar.ResumeLayout(false);
            panelTitleBar.PerformLayout();
            panel7.ResumeLayout(false);
            panel7.PerformLayout();
            panelHelpMinimizeClose.ResumeLayout(false);
            // Images are applied after layout resumes. Close and minimize are zoomed and help is
            // stretched to its 16×16 button.
            btnIcon.BackgroundImage = icon;
            btnClose.BackgroundImageLayout = ImageLayout.Zoom;
            btnClose.BackgroundImage = (Image)res.obj("CancelButton_16x16");
            btnHelp.Text = (string)null;
            btnHelp.BackgroundImageLayout = ImageLayout.Stretch;
            btnHelp.BackgroundImage = (Image)res.obj("Help_16x16");
            btnMin.Text = (string)null;
            btnMin.BackgroundImageLayout = ImageLayout.Zoom;
            btnMin.BackgroundImage = (Image)res.obj("Minimize_16x16");

        }




    }
}
