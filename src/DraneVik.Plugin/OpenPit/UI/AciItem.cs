/*
 * Holds one selectable colour entry as an immutable record pairing a colour index with its label.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace DraneVik.Plugin.Features.OpenPit.UI
{
    /// <summary>
    /// As a record, two items with equal Aci and Name compare equal, so a stored choice matches a
    /// freshly built list entry.
    /// </summary>
    public sealed record AciItem(short Aci, string Name)
    {
        /// <summary>
        /// WPF lists without a template show ToString, so this shows Name instead of the record's
        /// generated member listing.
        /// </summary>
        public override string ToString() => Name;
    }
}
