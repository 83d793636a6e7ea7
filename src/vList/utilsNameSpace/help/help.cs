/*
 * Opens help content, either through the operating system's default handler or in a small
 * fixed-size WinForms window that hosts a WebBrowser. Any URL containing "google" is first
 * replaced by the FAQ URL from configCommon.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using configNameSpace;

namespace utilsNameSpace.help {

    public static class help {
        public static void showHelp(string url, bool useForm = false) {
            // Ordinal, case-sensitive test; a null url throws here.
            if (url.Contains("google")) {
                url = configCommon.FAQURL;
            }
            if (useForm) {
                // Show is non-modal, so this returns while the help window stays open.
                new formHelp(url).Show();
            } else {
                // UseShellExecute lets the OS open the URL with its default program, and
                // ErrorDialog shows a system error box if that fails.
                Process proc = new Process {
                    StartInfo = {
                        FileName = url,
                        ErrorDialog = true,
                        WindowStyle = ProcessWindowStyle.Normal,
                        UseShellExecute = true
                    }
                };
                proc.Start();
            }
        }
    }

    public class formHelp : Form {
        private System.ComponentModel.IContainer components;
        private WebBrowser webBrowser1;

        public formHelp(string url) {
            InitializeComponent();

            // Requires an absolute URI; a relative or malformed string throws UriFormatException.
            Uri uri = new Uri(url);
            webBrowser1.Navigate(uri);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            webBrowser1 = new WebBrowser();
            SuspendLayout();

            // webBrowser1
            webBrowser1.Dock = DockStyle.Fill;
            webBrowser1.Location = new System.Drawing.Point(0, 0);
            webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            webBrowser1.Name = "webBrowser1";
            webBrowser1.Size = new System.Drawing.Size(760, 376);
            webBrowser1.TabIndex = 0;

            AutoScaleDimensions = new System.Drawing.SizeF(10F, 23F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(760, 376);
            Controls.Add(webBrowser1);
            Font = new System.Drawing.Font("Arial Unicode MS", 10.2F);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Margin = new Padding(4, 4, 4, 4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "formHelp";
            SizeGripStyle = SizeGripStyle.Hide;
            Text = "Help";
            ResumeLayout(false);
        }
    }
}
