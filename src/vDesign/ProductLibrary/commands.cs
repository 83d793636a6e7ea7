using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ProductLibrary {
    /// <summary>
    /// The ribbon's product-library pages. Each opens the family selector on its product, which is
    /// the class name unless the page knows the product under another name; "Emea" products open
    /// the regional library. Errors go back to Revit through message with Result.Failed.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public abstract class productLibraryCommand : IExternalCommand {
        protected virtual string product => GetType().Name;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            try {
                Zenvizo.vDesign.thisApp.ShowProductLibrary2(commandData, product);
                return Result.Succeeded;
            } catch (Exception e) {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    public class Sprinklers : productLibraryCommand { }
    // The library names dry sprinklers "SprinklersDry", the category its pages send back.
    public class DrySprinklers : productLibraryCommand { protected override string product => "SprinklersDry"; }
    public class Valves : productLibraryCommand { }
    public class EasyPac : productLibraryCommand { }
    public class Foam : productLibraryCommand { }
    public class CleanAgent : productLibraryCommand { }
    public class Detection : productLibraryCommand { }
    public class Cabinets : productLibraryCommand { }
    public class RelatedComponents : productLibraryCommand { }
    // The partner's related products, the selector's "ASC" page.
    public class cmdRPAnvil : productLibraryCommand { protected override string product => "ASC"; }
    public class EmeaWater : productLibraryCommand { }
    public class EmeaValves : productLibraryCommand { }
    public class EmeaControlValves : productLibraryCommand { }
    public class EmeaDetection : productLibraryCommand { }
    public class EmeaGrooved : productLibraryCommand { }
    public class EmeaWaterSupply : productLibraryCommand { }
    public class EmeaEconAqua : productLibraryCommand { }
    public class EmeaProCon : productLibraryCommand { }
    public class EmeaWaterMistAccessories : productLibraryCommand { }

    /// <summary>
    /// The ribbon and market options, opened modally.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class cmdOptions : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            try {
                new vDesignOptions.Options().ShowDialog();
                return Result.Succeeded;
            } catch (Exception e) {
                message = e.Message;
                return Result.Failed;
            }
        }
    }
}
