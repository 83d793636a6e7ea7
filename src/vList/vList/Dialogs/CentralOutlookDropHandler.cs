/*
 * Reads sender, subject and received time from Outlook mail items when a drop carrying the
 * "FileGroupDescriptor" format arrives, and writes them into the shared CentralStats object. The
 * items are not read from the dropped data. Instead, the code starts or attaches to Outlook
 * through late-bound COM and reads the active explorer's current selection. Every item writes to
 * the same stats fields, so after a multi-item drop they hold the last item's values. A failure on
 * one item is logged as a warning and the loop continues. A failure outside the loop is logged as
 * fatal and shown in a message box.
 */
using System;
using System.Windows;
using BelsaVia;

namespace vList.Dialogs
{
    // ─────────────────────────────────────────────────────────────────────
    //  Drag-drop handler for Outlook email items.
    // ─────────────────────────────────────────────────────────────────────
    public class CentralOutlookDropHandler
    {
        internal void HandleDrop(DragEventArgs e, CentralStats stats)
        {
            if (e == null || stats == null) return;

            try
            {
                // Only the presence of this format is checked; any other drop is ignored silently.
                if (!e.Data.GetDataPresent("FileGroupDescriptor"))
                    return;

                // GetTypeFromProgID returns null when Outlook is not registered, and
                // CreateInstance then throws into the outer catch.
                var outlookAppType = Type.GetTypeFromProgID("Outlook.Application");
                dynamic outlookApp    = Activator.CreateInstance(outlookAppType);
                dynamic explorer      = outlookApp.ActiveExplorer();
                dynamic selection     = explorer.Selection;

                // Iterate over selected items (Outlook mail items)
                foreach (dynamic item in selection)
                {
                    // Fields set before a failure stay set, so a partly read item can leave stats
                    // mixing its values with the previous item's.
                    try
                    {

                        // Metadata
                        stats.dtEmailReceivedDate = ((DateTime)item.ReceivedTime).ToUniversalTime();
                        stats.EmailSubject = (string)item.Subject;
                        stats.EmailSenderName = (string)item.SenderName;

                        // Try to resolve sender's SMTP address
                        try
                        {
                            // Address order: the Exchange user's primary SMTP address, else
                            // Sender.Address; SenderEmailAddress is used when GetExchangeUser
                            // throws or there is no Sender.
                            if (item.Sender != null)
                            {
                                try
                                {
                                    dynamic exUser = item.Sender.GetExchangeUser();

                                    if (exUser != null)
                                        stats.EmailSenderAddress = (string)exUser.PrimarySmtpAddress;
                                    else
                                        stats.EmailSenderAddress = (string)item.Sender.Address;
                                }
                                catch
                                {
                                    stats.EmailSenderAddress = (string)item.SenderEmailAddress;
                                }
                            }
                            else
                            {
                                stats.EmailSenderAddress = (string)item.SenderEmailAddress;
                            }

                            // Normalise internal Exchange addresses
                            if (stats.EmailSenderAddress != null &&
                                stats.EmailSenderAddress.Contains("O=EXCHANGELABS"))
                                stats.EmailSenderAddress = "Internal Exchange Email";
                        }
                        catch
                        {
                            // Any failure while resolving the address leaves an empty string
                            // rather than the previous item's address.
                            stats.EmailSenderAddress = string.Empty;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.warn(log.eApp.CENTRAL, "Failed to process Outlook item: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.CENTRAL, "Failed to handle Outlook drop: " + ex.Message, true);
                MsgBox.Show("Failed to read dropped Outlook message: " + ex.Message,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }
    }
}
