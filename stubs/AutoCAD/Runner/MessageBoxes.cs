// Part of the AutoCAD host stand-in's runner: AutoCAD's main window as a real, hidden Windows Forms
// form (Mono's, under Xvfb), so that message boxes the add-in shows with it as their owner open.
// Each box that opens is printed and answered from the document's answers, as prompts are:
// Yes / No / OK / Cancel / Abort / Retry / Ignore (or the start of one; Co, Khong, Huy also do),
// an empty answer for the box's default button; ESC or no answer left closes it with Cancel, else
// No, else its first button.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadRunner
{
    internal static class MessageBoxes
    {
        private static Form _main;

        /// <summary>Makes the hidden main window; without a display the boxes can't open, and the runner says so.</summary>
        public static void Install()
        {
            try
            {
                _main = new Form { ShowInTaskbar = false, Text = CoreApp.MainWindow.Text };
                CoreApp.MainWindow.Handle = _main.Handle;
                System.Windows.Forms.Application.Idle += Answer;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[runner] no display for Windows Forms, message boxes can't open: " + ex.Message);
            }
        }

        /// <summary>A box's modal loop has nothing to do: the boxes open now are answered.</summary>
        private static void Answer(object sender, EventArgs e)
        {
            foreach (var box in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name == "MessageBoxForm").ToArray())
            {
                var buttons = Buttons((MessageBoxButtons)Field(box, "msgbox_buttons"));
                var answers = CoreApp.DocumentManager.MdiActiveDocument?.Editor.Answers;
                CommandLine.Write($"\n[box] {box.Text}: {Field(box, "msgbox_text")} [{string.Join("/", buttons)}] ");
                var given = answers != null && answers.Count > 0 ? answers.Dequeue() : null;
                CommandLine.Write(given ?? "*Cancel*");
                var alias = given?.Trim().ToLowerInvariant() switch { "co" or "có" => "Yes", "khong" or "không" => "No", "huy" or "hủy" => "Cancel", var a => a };
                DialogResult result;
                if (alias == "") result = buttons[Math.Min(buttons.Length - 1, ((int)(MessageBoxDefaultButton)Field(box, "msgbox_default")) >> 8)];
                else if (alias != null && alias != "esc" && buttons.FirstOrDefault(b => b.ToString().StartsWith(alias, StringComparison.OrdinalIgnoreCase)) is var b && b != DialogResult.None) result = b;
                else result = buttons.Contains(DialogResult.Cancel) ? DialogResult.Cancel : buttons.Contains(DialogResult.No) ? DialogResult.No : buttons[0];
                CommandLine.Write(" → " + result + "\n");
                box.DialogResult = result;
            }
        }

        private static DialogResult[] Buttons(MessageBoxButtons b) => b switch
        {
            MessageBoxButtons.OKCancel => new[] { DialogResult.OK, DialogResult.Cancel },
            MessageBoxButtons.YesNo => new[] { DialogResult.Yes, DialogResult.No },
            MessageBoxButtons.YesNoCancel => new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel },
            MessageBoxButtons.RetryCancel => new[] { DialogResult.Retry, DialogResult.Cancel },
            MessageBoxButtons.AbortRetryIgnore => new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore },
            _ => new[] { DialogResult.OK }
        };

        /// <summary>What Mono's message box keeps of the call: its text, buttons and default button.</summary>
        private static object Field(Form box, string name) =>
            box.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
    }
}
