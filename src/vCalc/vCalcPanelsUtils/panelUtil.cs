/*
 * Copies Revit parameter values into WPF text blocks for the property panels in three ways: by
 * localized name on a family type, by plain name on an element, or by built-in parameter on an
 * element. Numeric values of zero show as empty text. The two element variants also hide or show
 * the label and the value together.
 */
using System;
using Autodesk.Revit.DB;
using System.Windows.Controls;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using System.Windows;

namespace vCalcPanelsUtils {
    class panelUtil {
        /// <summary>
        /// The name goes through the localization lookup before the search; when no parameter
        /// matches, the text block keeps its current text and visibility.
        /// </summary>
        public static void set(FamilySymbol famSym, String v, TextBlock val) {
            Parameter par = famSym.LookupParameter(ZenbeRel.res.Str(v));

            if (par != null) {
                switch (par.StorageType) {
                    case StorageType.Integer:
                        // AsValueString gives the value formatted for display; a stored zero, such
                        // as a double of 0.0, shows as an empty string instead.
                        val.Text = (par.AsInteger() != 0 ? par.AsValueString() : ""); break;
                    case StorageType.Double:
                        val.Text = (par.AsDouble() != 0 ? par.AsValueString() : ""); break;
                    default:
                        val.Text = (par.AsString()); break;
                }
            }
        }
        public static void setes(Element element, String parm, TextBlock val, TextBlock lbl) {
            try {
                // Both are hidden first, so a missing parameter, or any exception swallowed by the
                // empty catch, leaves the row hidden.
                lbl.Visibility = Visibility.Hidden; val.Visibility = Visibility.Hidden;
                Parameter par = element.LookupParameter(parm);
                if (par != null) {
                    switch (par.StorageType) {
                        case StorageType.Integer:
                            val.Text = (par.AsInteger() != 0 ? par.AsValueString() : ""); break;
                        case StorageType.Double:
                            val.Text = (par.AsDouble() != 0 ? par.AsValueString() : ""); break;
                        default:
                            val.Text = (par.AsString()); break;
                    }
                    val.Visibility = Visibility.Visible; lbl.Visibility = Visibility.Visible;
                }
            } catch { }
        }
        public static void sete(Element element, BuiltInParameter parm, TextBlock val, TextBlock lbl) {
            try {
                lbl.Visibility = Visibility.Hidden; val.Visibility = Visibility.Hidden;
                // Same flow as setes, but the parameter is found by its built-in id rather than by
                // name.
                Parameter par = element.get_Parameter(parm);
                if (par != null) {
                    switch (par.StorageType) {
                        case StorageType.Integer:
                            val.Text = (par.AsInteger() != 0 ? par.AsValueString() : ""); break;
                        case StorageType.Double:
                            val.Text = (par.AsDouble() != 0 ? par.AsValueString() : ""); break;
                        default:
                            val.Text = (par.AsString()); break;
                    }
                    val.Visibility = Visibility.Visible; lbl.Visibility = Visibility.Visible;
                }
            } catch { }
        }
    }
}
