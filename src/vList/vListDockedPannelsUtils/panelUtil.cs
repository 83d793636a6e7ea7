/*
 * Fills WPF text blocks with Revit parameter values read from a family type or an element. Each
 * method looks up a parameter and formats it by storage type, showing integers and doubles that
 * equal zero as empty text. setes and sete first hide both the label and value blocks, show them
 * only when the parameter exists, and swallow any exception, which leaves them hidden.
 */
using System;

using Autodesk.Revit.DB;

namespace vListDockedPannelsUtils
{
    class panelUtil
    {
        /// <summary>
        /// Shows a type parameter in a text block, with the name first passed through
        /// ZenbeRel.res.Str. If the parameter is missing, the text block is left untouched
        /// and keeps its previous text.
        /// </summary>
        public static void set(FamilySymbol famSym, string v, System.Windows.Controls.TextBlock val)
        {
                Autodesk.Revit.DB.Parameter p = famSym.LookupParameter(ZenbeRel.res.Str(v));
                if (p != null)
                {
                 
                    switch (p.StorageType)
                    {
                        // A zero value gives empty text rather than its formatted string; for
                        // example, an integer 0 shows blank, while 3 shows AsValueString's
                        // formatting.
                        case StorageType.Integer: val.Text = p.AsInteger() == 0 ? "" : p.AsValueString(); break;
                        case StorageType.Double: val.Text = p.AsDouble() == 0 ? "" : p.AsValueString(); break;
                        default: val.Text = p.AsString(); break;
                    }
                }
        }
        /// <summary>
        /// Looks up the parameter by its name as given, with no translation step unlike set, and
        /// toggles the label together with the value.
        /// </summary>
        public static void setes(Element element, string parm, System.Windows.Controls.TextBlock val, System.Windows.Controls.TextBlock lbl)
        {
            try

            {
                // Hidden first so that a missing parameter or a thrown exception leaves both
                // blocks collapsed instead of showing stale text.
                lbl.Visibility = System.Windows.Visibility.Collapsed;
                val.Visibility = System.Windows.Visibility.Collapsed;
                Autodesk.Revit.DB.Parameter p = element.LookupParameter(parm);
                if (p != null)
                {
                    switch (p.StorageType)
                    {
                        case StorageType.Integer: val.Text = p.AsInteger() == 0 ? "" : p.AsValueString(); break;
                        case StorageType.Double: val.Text = p.AsDouble() == 0 ? "" : p.AsValueString(); break;
                        default: val.Text = p.AsString(); break;
                    }
                    // Made visible only after the text is set, so a failure while formatting keeps
                    // both blocks hidden.
                    val.Visibility = System.Windows.Visibility.Visible;
                    lbl.Visibility = System.Windows.Visibility.Visible;
                }
            }
            catch (Exception)
            {



            }
        }

        /// <summary>
        /// Same as setes, but finds the parameter by built-in id through get_Parameter.
        /// </summary>
        public static void sete(Element element, Autodesk.Revit.DB.BuiltInParameter parm, System.Windows.Controls.TextBlock val, System.Windows.Controls.TextBlock lbl)
        {
            try

            {
                lbl.Visibility = System.Windows.Visibility.Collapsed;
                val.Visibility = System.Windows.Visibility.Collapsed;
                Autodesk.Revit.DB.Parameter p = element.get_Parameter(parm);

                if (p != null)
                {
                    switch (p.StorageType)
                    {
                        case StorageType.Integer: val.Text = p.AsInteger() == 0 ? "" : p.AsValueString(); break;
                        case StorageType.Double: val.Text = p.AsDouble() == 0 ? "" : p.AsValueString(); break;
                        default: val.Text = p.AsString(); break;
                    }
                    val.Visibility = System.Windows.Visibility.Visible;
                    lbl.Visibility = System.Windows.Visibility.Visible;
                }
            }
            catch (Exception)
            {



            }

        }

    }
}
