/*
 * Defines five Revit external commands for ribbon buttons, each running one UI action. Two open
 * the information library, two open help pages through showHelp, and one creates a Tracking object
 * with ribbon-update details and then opens the download address. Every Execute returns
 * Result.Succeeded when its action returns normally. If the action throws, it copies the exception
 * message into Revit's message out-parameter and returns Result.Failed.
 */
using System;
using System.Windows.Forms;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using InformationLibrary;
using FenmeRia;
using ZenbeRel;
using utilsNameSpace;
using BelsaVia.Network;
using BelsaVia;
using configNameSpace;

namespace InformationLibrary {
    /// <summary>
    /// In Manual transaction mode Revit opens no transaction around Execute, so any model change
    /// made by these actions must start its own Transaction.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class information : Autodesk.Revit.UI.IExternalCommand {
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements) {
            try {
                Zenvizo.vDesign.thisApp.ShowInformationLibrary();
                return Autodesk.Revit.UI.Result.Succeeded;
            } catch (Exception e) {
                message = e.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class notification : IExternalCommand {
        /// <summary>
        /// Runs the same call as information, so both ribbon entries open the information library.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            try {
                Zenvizo.vDesign.thisApp.ShowInformationLibrary();
                return Result.Succeeded;
            } catch (System.Exception e) {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class webpage : Autodesk.Revit.UI.IExternalCommand {
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements) {
            try {
                // The second argument is false here, as in contactusds.
                utilsNameSpace.help.help.showHelp(utilsNameSpace.config.DigitialURL, false);
                return Autodesk.Revit.UI.Result.Succeeded;
            } catch (Exception e) {
                message = e.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class contactusds : Autodesk.Revit.UI.IExternalCommand {
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements) {
            try {
                // The contact page address comes from configCommon.ContactUs, which is passed the
                // isEMEA setting, so the region setting decides which page opens.
                utilsNameSpace.help.help.showHelp(configCommon.ContactUs(configCommon.isEMEA), false);
                return Autodesk.Revit.UI.Result.Succeeded;
            } catch (Exception e) {
                message = e.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class UpdateAvailable : Autodesk.Revit.UI.IExternalCommand {
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements) {
            try {
                // The Tracking object is created before the browser is opened, so its constructor
                // runs even if goToUrl.go then throws.
                Tracking t = new Tracking("StartPage", "R", "Ribbon GetUpdate", "", "");
                goToUrl.go(configCommon.downloadUrl);
                return Autodesk.Revit.UI.Result.Succeeded;
            } catch (Exception e) {
                message = e.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }
}
