using System.Collections.Generic;
using System.Windows;
using System.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelsaVia;
using vCalcData;
using vCalcPanels;
using Autodesk.Revit.UI.Selection;
using FenmeRia;
using DalsaVia;
using vAppInfo = DalsaVia;

namespace SignificantNodes
{
    
    public static class SignificantNode
    {
        /// <summary>
        /// Lets the user pick nodes one at a time to mark significant (true) or not (false). Only
        /// nodes in the other state can be picked, and Esc ends the loop.
        /// </summary>
        public static void AddSignificant(bool significant)
        {
            Document doc = vAppInfo.appInfo.rt.doc;
            UIDocument uiDoc = vAppInfo.appInfo.rt.uidoc;
            HashSet<long> validNodes;
            if (significant)
            {

                validNodes = table.nodeNames.GetInsignificantNodes();
            }
            else
            {
                validNodes = table.nodeNames.GetSignificantNodes();
                
            }

            ISelectionFilter selFilter = new ValidNodeSelectionFilter( validNodes );

            // Select an element
            try
            {
                while (true)
                {

                    Reference selectedObjectRef = uiDoc.Selection.PickObject(ObjectType.Element,
                        selFilter, "Select an element whose ID is in the valid nodes list.");

                    long id = GetElementId.getElementId(selectedObjectRef.ElementId);
                    foreach (DataRow r in table.nodeNames.dt.Rows)
                    {
                        if (r["id"].GetType() != typeof(System.DBNull))
                        {
                            // Once a node is marked it is dropped from the filter, so it cannot be
                            // picked again in the same session.
                            if ((long)r["node"] == id)
                            {
                                table.nodeNames.setRow(r);
                                table.nodeNames.setFieldValue("is_significant", significant);
                                ((ValidNodeSelectionFilter)selFilter).RemoveValidNode(id);
                                break;
                            }
                        }
                    }
                }

            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc,"AddSignificant: " + ex.Message);
            }

        }
    }
    /// <summary>
    /// Provides a filter for whether an element can be selected or not
    /// </summary>
    public class ValidNodeSelectionFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
    {
        //The valid element ids are passed in to the constructor
        private readonly ICollection<Int64> _validNodeIds;

        /// <summary>
        /// The collection is kept, not copied, so RemoveValidNode changes the caller's set.
        /// </summary>
        public ValidNodeSelectionFilter(ICollection<Int64> validNodeIds)
        {
            _validNodeIds = validNodeIds;
        }

        public void RemoveValidNode(long nodeId)
        {
            _validNodeIds.Remove(nodeId);
        }
        //This method is used to determine if the element can be selected
        public bool AllowElement(Element elem)
        {
            return _validNodeIds.Contains(GetElementId.getElementId(elem.Id));
        }

        //This method is used to determine if the reference on the element can be selected
        //In this case, we do not need to implement this function
        public bool AllowReference(Reference reference, XYZ position)
        {
            // Only whole elements are picked, so no reference is allowed.
            return false;
        }
    }
}
