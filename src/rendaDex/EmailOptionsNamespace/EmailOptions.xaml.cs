/*
 * Collects e-mail options in a dialog and starts building the e-mail. The constructor loads the
 * Frame_EmailOptions page into frameEmailOptions; that page binds its fields to
 * VikingEmail.Options, which the Send handler reads back. Send checks that an e-mail address is
 * present and, for quote e-mails, that a branch is chosen, then closes the window and calls
 * BuildForEmail.create. Cancel only closes.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;
using ControlLib;
using xReportsNamespace;

namespace EmailOptionsNamespace;

/// <summary>
/// Interaction logic for EmailOptions.xaml
/// </summary>
public partial class EmailOptions : Window
{
    private readonly string projectFullPath;
    private readonly string emailType = "";
    public EmailOptions(string prjFileName, string emailType)
    {
        // Lowercasing makes the later "quote" and "self" checks case-insensitive, so "Quote" also
        // matches.
        this.emailType = emailType.ToLower();
        projectFullPath = prjFileName;
        // This title holds only until Page_Loaded runs localize, which replaces it.
        Title = "Print options";
        InitializeComponent();
        frameEmailOptions.Source = new Uri("../frames/Frame EmailOptions.xaml", UriKind.Relative);

        btnNext.Click += BtnNext_Click;
        btnPrev.Click += BtnPrev_Click;
    }

    /// <summary>
    /// Cancel the email and close the window
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void BtnPrev_Click(object sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Continue email and dismiss the window
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void BtnNext_Click(object sender, EventArgs e)
    {
        btnNext.Selected = false;
        if(!validate())
            return;

        if (emailType == "quote" && VikingEmailCLass.Branch.Trim().Length == 0)
        {
            MsgBox.Show(res.Str("Please select a branch"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The window closes before the build starts.
        Close();
        // The flag is true only for the "self" type: "Self" becomes "self", which passes true.
        BuildForEmail.create(projectFullPath, emailType == "self");
    }

    /// <summary>
    /// Validate that the sender email field is populated
    /// </summary>
    /// <returns></returns>
    private bool validate()
    {
        if (VikingEmail.Options.Email.Trim().Length == 0)
        {
            MsgBox.Show(res.Str("Please enter an e-mail address"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        else
            return true;
    }
    #region # events #

    public void Page_Loaded(object sender, RoutedEventArgs e)
    {
        localize();
        eventsOn();
    }

    public void Page_Unloaded(object sender, RoutedEventArgs e)
    {
    }
    private void eventsOn()
    {
    }
    #endregion

    /// <summary>
    /// The string parameter is ignored. It gives this method the same shape as
    /// Frame_EmailOptions.localize, which is attached to res.localizationEvent.
    /// </summary>
    public void localize(string _="")
    {
        btnNext.Text = res.Str("Send");
        btnPrev.Text = res.Str("Cancel");

        Title = res.Str("E-mail options");
    }
}
