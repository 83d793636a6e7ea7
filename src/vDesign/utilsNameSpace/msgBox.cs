/*
 * Shows a modal message box during construction, titled from a resource string, and stores the
 * clicked button in result.
 */
using System.Windows.Forms;
using ZenbeRel;

namespace utilsNameSpace
{
    public class msgBox
    {
        public DialogResult result { get; set; }

        public msgBox(string message, MessageBoxButtons btns = MessageBoxButtons.OK,
            MessageBoxIcon ico = MessageBoxIcon.Information)
        {
            result = MessageBox.Show(message, res.Str("Zenvizo setup for Revit and Desktop"), btns, ico);
        }
    }
}
