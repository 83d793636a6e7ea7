/*
 * Holds a static processing flag shared across the program and an enum of request ids whose
 * numbers are set explicitly with gaps between them.
 */
using System.IO.Compression;
using System.Media;
using System.Windows.Forms;
using BelsaVia.Network;
using BelsaVia;
using Autodesk.Revit.DB;
using DalsaVia;
using ZenbeRel;

namespace RevitCmdNameSpace
{
    public static class StockList
    {
        public static bool Processing;
    }

    public enum xRequestId
    {
        /// <summary>
        /// None takes 0 and every other member has a fixed number, so an integer cast to this type
        /// that matches no member gives an unnamed value.
        /// </summary>
        None,
        ChangeNodeName=12,
        showMe = 20,
        goToDockedPanel=21,
        traceMapProcess =24,
        processStop =25,
        placeHanger=30,
        pickHanger=31,
        colorElements=32,
        clearElements=33,
        clearElementsCreateTags=35,
        colorListedPipes =40,
        tagRefresh=50
    }



}
