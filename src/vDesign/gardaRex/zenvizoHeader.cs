/*
 * Replaces a form's native caption with a custom title bar, and optionally adds a branded header
 * strip above the content. The constructor strips the form's own control box and border buttons,
 * builds the header if asked, and builds the title bar into a host panel. It then wires the help,
 * minimize and close buttons and the drag-to-move handlers. Buttons without a handler stay hidden.
 * Dragging the title bar or title label moves the form, because the form has no native caption
 * left to drag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenbeRel;
using utilsNameSpace;
using utilsNameSpace.help;

namespace gardaRex {
    class zenvizoHeader
    {
        /// <summary>
        /// The form being decorated; drag moves and the header's widths are taken from it.
        /// </summary>
        Form f;
        public Panel panelTitleBar { get; set; }
        /// <summary>
        /// Host panel that receives the docked title bar; the shared close and minimize handlers
        /// expect it to sit directly on the form.
        /// </summary>
        Panel pan;
        System.Drawing.Image icon;
        string title;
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
        /// A null handler means the matching button is hidden rather than wired.
        /// </summary>
        Action<object, EventArgs> btnHelp_Click;
        Action<object, EventArgs> btnMin_Click;
        Action<object, EventArgs> btnClose_Click;
        Action<object, EventArgs> btnHidden_Click;
        bool showHeader;
        /// <summary>
        /// True only between a MouseDown and MouseUp on the title bar or title label.
        /// </summary>
        bool drag;

        /// <summary>
        /// Walks up from the close button through its button panel, the title bar and the host
        /// panel to the form. The cast fails unless the host panel is a direct child of the form.
        /// </summary>
        static void btnClose_ClickCommon(object sender, System.EventArgs e)
        {
            ((Form)((Control)sender).Parent.Parent.Parent.Parent).Close();
        }

        static void btnMin_ClickCommon(object sender, System.EventArgs e)
        {
            ((Form)((Control)sender).Parent.Parent.Parent.Parent).WindowState = FormWindowState.Minimized;
        }

        void btnHelp_ClickCommon(object sender, System.EventArgs e)
        {
            // The title is escaped into a search query, so a title of "Pipe Sizing" searches for
            // "Pipe%20Sizing"; a null title becomes an empty query.
            help.showHelp("https://www.google.com/search?q=" + Uri.EscapeDataString(title ?? ""), false);
        }

        /// <summary>
        /// The chained constructor receives no help handler, so it hides btnHelp; the lines below
        /// attach the instance handler and show the button again.
        /// </summary>
        public zenvizoHeader(Form f, Panel pan, string title) : this(f, pan, null, title, false, btnClose_ClickCommon, null, btnMin_ClickCommon)
        {
            // The help handler reads this header's title, so it is wired once the header exists.
            btnHelp_Click = btnHelp_ClickCommon;
            btnHelp.Click += new EventHandler(btnHelp_Click);
            btnHelp.Visible = true;
        }

        /// <summary>
        /// The caller supplies the help action; close and minimize use the shared handlers, and no
        /// header strip is built.
        /// </summary>
        public zenvizoHeader(Form f, Panel pan, string title, Action<object, EventArgs> btnHelp_Click) : this(f, pan, null, title, false, btnClose_ClickCommon, btnHelp_Click, btnMin_ClickCommon)
        {
        }

        /// <summary>
        /// Order matters: header() reads f.Width and must run after the form is sized; titleBar()
        /// creates lblTitle and the buttons, so setting the title and wiring the events must follow
        /// it.
        /// </summary>
        public zenvizoHeader(Form f, Panel pan, System.Drawing.Image icon, string title, bool showHeader = false, Action<object, EventArgs> btnClose_Click = null, Action<object, EventArgs> btnHelp_Click = null, Action<object, EventArgs> btnMin_Click = null, Action<object, EventArgs> btnHidden_Click = null)
        {
            this.f = f;
            // The native minimize, maximize and control box are removed and the caption text is
            // cleared, so only the custom title bar's buttons act on the window.
            this.f.MinimizeBox = false;
            this.f.MaximizeBox = false;
            this.f.Text = null;
            this.f.ControlBox = false;
            this.f.SizeGripStyle = SizeGripStyle.Hide;
            this.f.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.f.Icon = (Icon)res.LoadObject("zenvizo1");

            this.pan = pan;

            // With no icon given, a default image from the resources is shown on the title bar's
            // icon button.
            if (icon == null)
            {
                this.icon = (System.Drawing.Image)res.LoadObject("ZenvizoBlue_V24X24");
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

            if (showHeader)
            {
                header();
            }

            titleBar();

            lblTitle.Text = title;

            // The title label covers part of the panel and takes mouse events there, so both
            // controls get the same drag handlers.
            panelTitleBar.MouseDown += Title_MouseDown;
            panelTitleBar.MouseMove += Title_MouseMove;
            panelTitleBar.MouseUp += Title_MouseUp;

            lblTitle.MouseDown += Title_MouseDown;
            lblTitle.MouseMove += Title_MouseMove;
            lblTitle.MouseUp += Title_MouseUp;



            // A missing handler hides its button, so a form built without close or minimize
            // actions shows no button for them.
            if (this.btnHelp_Click != null)
            {
                this.btnHelp.Click += new EventHandler(this.btnHelp_Click);
            } else
            {
                btnHelp.Visible = false;
            }

            if (this.btnMin_Click != null)
            {
                this.btnMin.Click += new EventHandler(this.btnMin_Click);
            } else
            {
                btnMin.Visible = false;
            }


            if (this.btnClose_Click != null)
            {
                this.btnClose.Click += new EventHandler(this.btnClose_Click);

            } else
            {
                btnClose.Visible = false;
            }

            // The hidden button exists only with the header.
            if (this.btnHidden_Click != null && this.btnHidden != null)
            {
                this.btnHidden.Click += new EventHandler(this.btnHidden_Click);
            }
        }

        private void Title_MouseUp(object sender, MouseEventArgs e)
        {
            drag = false;
        }

        /// <summary>
        /// Stored in the coordinates of the control that got the MouseDown. WinForms captures the
        /// mouse on button down, so the later moves report in the same coordinates.
        /// </summary>
        System.Drawing.Point startPoint = new System.Drawing.Point(0, 0);
        private void Title_MouseDown(object sender, MouseEventArgs e)
        {
            startPoint = e.Location;
            drag = true;

        }

        /// <summary>
        /// The window is moved by the cursor's offset from the grab point, so the grab point follows
        /// the cursor. With a start point of (10,5), a cursor at (15,8) and the form at (500,300),
        /// the form moves to (505,303).
        /// </summary>
        private void Title_MouseMove(object sender, MouseEventArgs e)
        {
            if (drag)
            {
                System.Drawing.Point q = new System.Drawing.Point(e.X, e.Y);
                System.Drawing.Point tl = new System.Drawing.Point(f.Location.X + q.X, f.Location.Y + q.Y);

                // After the form moves, the control moves with it, so the cursor sits back at
                // startPoint relative to the control and the next move applies only the new
                // offset.
                System.Drawing.Point location = new System.Drawing.Point(tl.X - startPoint.X, tl.Y - startPoint.Y);
                f.Location = location;
            }
        }


        /// <summary>
        /// Builds the header strip directly on the form: a logo, and a rule made of two thin lines
        /// broken by a square button, with a label above the right end. Each control's position is
        /// taken from the one before it.
        /// </summary>
        private void header()
        {
            this.btnLogo = new System.Windows.Forms.Button();
            this.line1 = new System.Windows.Forms.Button();
            this.btnHidden = new System.Windows.Forms.Button();
            this.line2 = new System.Windows.Forms.Button();
            this.lblTrusted = new System.Windows.Forms.Label();
            // 
            // btnLogo
            // 
            this.btnLogo.BackColor = System.Drawing.Color.Transparent;
            this.btnLogo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            // When the form is shown with ShowDialog, clicking the logo closes it with a Cancel
            // result.
            this.btnLogo.DialogResult = DialogResult.Cancel;
            this.btnLogo.FlatAppearance.BorderSize = 0;
            this.btnLogo.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnLogo.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.btnLogo.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnLogo.Location = new System.Drawing.Point(2, 28);
            this.btnLogo.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.btnLogo.Name = "btnLogo";
            this.btnLogo.Size = new System.Drawing.Size(224, 56);
            this.btnLogo.TabIndex = 23;
            this.btnLogo.TabStop = false;
            this.btnLogo.UseVisualStyleBackColor = false;
            this.btnLogo.Image = (System.Drawing.Image)res.LoadBitmap("zenvizoSplash");
            // 
            // line1
            // 
            this.line1.FlatAppearance.BorderColor = configWinForm.colorVikingHeaderGreyeLine;
            this.line1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.line1.Location = new System.Drawing.Point(2, 83);
            this.line1.Margin = new System.Windows.Forms.Padding(0);
            this.line1.Size = new System.Drawing.Size(250, 2);
            this.line1.UseVisualStyleBackColor = true;
            // 
            // btnHidden
            // 
            this.btnHidden.BackColor = configWinForm.colorVikingHeaderBlueLine;
            this.btnHidden.FlatAppearance.BorderColor = configWinForm.colorVikingHeaderGreyeLine;
            this.btnHidden.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            // Matching the hover color to the back color removes the hover highlight.
            this.btnHidden.FlatAppearance.MouseOverBackColor = this.btnHidden.BackColor;
            this.btnHidden.ForeColor = Color.Transparent;
            // Size must be set before the next line, which reads Height: line1 ends at x 252 and y
            // 85, so btnHidden lands at (252, 48).
            this.btnHidden.Size = new System.Drawing.Size(37, 37);
            this.btnHidden.Location = new System.Drawing.Point(this.line1.Right, this.line1.Bottom - this.btnHidden.Height);
            this.btnHidden.Margin = new System.Windows.Forms.Padding(0);
            this.btnHidden.Name = "zenvizoHeader.button3";
            this.btnHidden.UseVisualStyleBackColor = false;
            // 
            // line2
            // 
            this.line2.FlatAppearance.BorderColor = configWinForm.colorVikingHeaderGreyeLine;
            this.line2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            // Width runs from btnHidden's right edge, 289, to 2 pixels short of the form's width;
            // a 600-pixel form gives a width of 309.
            this.line2.Size = new System.Drawing.Size(f.Width - this.btnHidden.Right - 2, 2);
            this.line2.Location = new System.Drawing.Point(this.btnHidden.Right, this.btnHidden.Top);
            this.line2.Margin = new System.Windows.Forms.Padding(0);
            this.line2.TabIndex = 33;
            this.line2.UseVisualStyleBackColor = false;
            // 
            // lblTrusted
            // 
            this.lblTrusted.AutoSize = false;
            this.lblTrusted.Font = new System.Drawing.Font("Arial Unicode MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTrusted.ForeColor = configWinForm.colorVikingHeaderBlueText;
            // The label's right edge sits 5 pixels inside the form and 22 pixels above line2; a
            // 600-pixel form places it at (400, 26).
            this.lblTrusted.Location = new System.Drawing.Point(f.Width - 200, this.line2.Top - 22);
            this.lblTrusted.Name = "zenvizoHeader.lblTrusted";
            this.lblTrusted.TextAlign = ContentAlignment.TopRight;
            this.lblTrusted.Size = new System.Drawing.Size(195, 23);
            this.lblTrusted.Margin = new System.Windows.Forms.Padding(0);
            this.lblTrusted.Padding = new System.Windows.Forms.Padding(0);
            this.lblTrusted.BackColor = Color.Transparent;
            this.lblTrusted.Text = res.Str("trusted");

            // These controls go on the form itself, not on the host panel, so they sit outside the
            // title bar's docking.
            f.Controls.Add(this.btnLogo);
            f.Controls.Add(this.line1);
            f.Controls.Add(this.line2);
            f.Controls.Add(this.btnHidden);
            f.Controls.Add(this.lblTrusted);


            // Each BringToFront puts its control on top, so the final stacking from front to back
            // is line2, btnHidden, line1, btnLogo, lblTrusted.
            this.lblTrusted.BringToFront();
            this.btnLogo.BringToFront();
            this.line1.BringToFront();
            this.btnHidden.BringToFront();
            this.line2.BringToFront();
        }

        /// <summary>
        /// Builds the title bar docked to the top of the host panel. The icon and title sit in a
        /// left-docked panel, and help, minimize and close sit in a right-docked panel. Layout is
        /// suspended while the controls are configured and resumed once the bar is in the host
        /// panel.
        /// </summary>
        void titleBar()
        {
            panelTitleBar = new System.Windows.Forms.Panel();
            panel7 = new System.Windows.Forms.Panel();
            btnIcon = new System.Windows.Forms.Button();
            lblTitle = new System.Windows.Forms.Label();
            panelHelpMinimizeClose = new System.Windows.Forms.Panel();
            btnClose = new System.Windows.Forms.Button();
            btnHelp = new System.Windows.Forms.Button();
            btnMin = new System.Windows.Forms.Button();
            panelTitleBar.SuspendLayout();
            panel7.SuspendLayout();
            panelHelpMinimizeClose.SuspendLayout();
            // 
            // panelTitleBar
            // 
            this.panelTitleBar.Controls.Add(this.panel7);
            this.panelTitleBar.Controls.Add(this.panelHelpMinimizeClose);
            this.panelTitleBar.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTitleBar.Location = new System.Drawing.Point(3, 3);
            this.panelTitleBar.Name = "panelTitleBar";
            this.panelTitleBar.Size = new System.Drawing.Size(800, 25);
            this.panelTitleBar.TabIndex = 27;
            // 
            // panel7
            // 
            this.panel7.AutoSize = true;
            this.panel7.Controls.Add(this.btnIcon);
            this.panel7.Controls.Add(this.lblTitle);
            this.panel7.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel7.Location = new System.Drawing.Point(0, 0);
            this.panel7.Margin = new System.Windows.Forms.Padding(0, 0, 5, 0);
            this.panel7.Name = "panel7";
            this.panel7.Size = new System.Drawing.Size(74, 25);
            this.panel7.TabIndex = 36;
            // 
            // btnIcon
            // 
            this.btnIcon.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnIcon.Dock = System.Windows.Forms.DockStyle.Left;
            this.btnIcon.FlatAppearance.BorderSize = 0;
            this.btnIcon.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnIcon.Location = new System.Drawing.Point(0, 0);
            this.btnIcon.Margin = new System.Windows.Forms.Padding(0);
            this.btnIcon.Name = "btnIcon";
            this.btnIcon.Size = new System.Drawing.Size(25, 25);
            this.btnIcon.TabIndex = 147;
            this.btnIcon.UseVisualStyleBackColor = true;
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Dock = System.Windows.Forms.DockStyle.Right;
            this.lblTitle.Location = new System.Drawing.Point(25, 0);
            this.lblTitle.Margin = new System.Windows.Forms.Padding(0);
            this.lblTitle.Font = utilsNameSpace.configWinForm.font10;
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Padding = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.lblTitle.Size = new System.Drawing.Size(49, 20);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "lblTitle";
            // 
            // panelHelpMinimizeCancel
            // 
            this.panelHelpMinimizeClose.AutoSize = true;
            this.panelHelpMinimizeClose.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelHelpMinimizeClose.Controls.Add(this.btnClose);
            this.panelHelpMinimizeClose.Controls.Add(this.btnHelp);
            this.panelHelpMinimizeClose.Controls.Add(this.btnMin);
            this.panelHelpMinimizeClose.Dock = System.Windows.Forms.DockStyle.Right;
            this.panelHelpMinimizeClose.Location = new System.Drawing.Point(699, 0);
            this.panelHelpMinimizeClose.Margin = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this.panelHelpMinimizeClose.Name = "panelHelpMinimizeCancel";
            this.panelHelpMinimizeClose.Padding = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.panelHelpMinimizeClose.Size = new System.Drawing.Size(101, 25);
            this.panelHelpMinimizeClose.TabIndex = 146;
            // 
            // btnCancel
            // 
            this.btnClose.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnClose.FlatAppearance.BorderSize = 0;
            this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnClose.Location = new System.Drawing.Point(75, 3);
            this.btnClose.Margin = new System.Windows.Forms.Padding(0);
            this.btnClose.Name = "btnCancel";
            this.btnClose.Size = new System.Drawing.Size(16, 16);
            this.btnClose.TabIndex = 143;
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // btnHelp
            // 
            this.btnHelp.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnHelp.FlatAppearance.BorderSize = 0;
            this.btnHelp.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelp.Location = new System.Drawing.Point(29, 3);
            this.btnHelp.Margin = new System.Windows.Forms.Padding(0);
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Size = new System.Drawing.Size(16, 16);
            this.btnHelp.TabIndex = 144;
            this.btnHelp.UseVisualStyleBackColor = true;
            // 
            // btnMin
            // 
            this.btnMin.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnMin.FlatAppearance.BorderSize = 0;
            this.btnMin.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnMin.Location = new System.Drawing.Point(53, 3);
            this.btnMin.Margin = new System.Windows.Forms.Padding(0);
            this.btnMin.Name = "btnMin";
            this.btnMin.Size = new System.Drawing.Size(16, 16);
            this.btnMin.TabIndex = 145;
            this.btnMin.Text = "X";
            this.btnMin.UseVisualStyleBackColor = true;


            // The bar is added before layout resumes, so docking is computed against the host
            // panel's width rather than the design size of 800.
            pan.Controls.Add(this.panelTitleBar);

            this.panelTitleBar.ResumeLayout(false);
            this.panelTitleBar.PerformLayout();
            this.panel7.ResumeLayout(false);
            this.panel7.PerformLayout();
            this.panelHelpMinimizeClose.ResumeLayout(false);

            // Images are applied after layout, and the text is cleared on the help and minimize
            // buttons, so each button shows only its icon.
            this.btnIcon.BackgroundImage = this.icon;
            this.btnClose.BackgroundImageLayout = ImageLayout.Zoom;
            this.btnClose.BackgroundImage = (System.Drawing.Image)res.LoadObject("CancelButton_16x16");
            this.btnHelp.Text = "";
            this.btnHelp.BackgroundImageLayout = ImageLayout.Stretch;
            this.btnHelp.BackgroundImage = (System.Drawing.Image)res.LoadObject("Help_16x16");
            this.btnMin.Text = "";
            this.btnMin.BackgroundImageLayout = ImageLayout.Zoom;
            this.btnMin.BackgroundImage = (System.Drawing.Image)res.LoadObject("Minimize_16x16");
        }
    }
}
