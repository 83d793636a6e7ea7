/*
 * Shows a fixed-size dialog whose only control is a web browser filling the form. The constructor
 * builds the controls first and then navigates to the given address.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace utilsNameSpace.help
{
    public class formHelp : Form
    {

        public formHelp(string url)
        {
            InitializeComponent();

            // A malformed or null address throws here, so the form is never shown.
            var _url = new Uri(url);
            webBrowser1.Navigate(_url);
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private IContainer components;



        private WebBrowser webBrowser1;

        private void InitializeComponent()
        {
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // webBrowser1
            // 
            this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Size = new System.Drawing.Size(760, 376);
            this.webBrowser1.TabIndex = 0;
            // 
            // formHelp
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 23F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(760, 376);
            this.Controls.Add(this.webBrowser1);
            this.Font = new System.Drawing.Font("Arial Unicode MS", 10.2F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "formHelp";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Help";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
