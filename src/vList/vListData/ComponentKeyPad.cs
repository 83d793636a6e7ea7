/*
 * Keeps the numeric keypad layouts used for component entry, one table of KeyPad entries per
 * subcategory type, together with the per-component key settings stored in the components_keypad
 * table. Fixed layouts live in static dictionaries. Database-backed ones are built on demand by
 * buildKeyPad, buildFitSizes and buildFitPositions and cached in dAll, and dPad refers to the
 * table last selected or built, so writes through it fill the cache. Static events from the file
 * manager, components and configuration clear and rebuild these caches, and buildKeyPad raises
 * componentKeyPadChangedEvent. Edits to a component's key columns go through writeNow, which saves
 * the value, reloads the row and rebuilds the affected layout.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using BelsaVia;
using static BelsaVia.log;
using ZenbeRel;
using vList.helpers;
using FenmeRia;
using configNameSpace;

namespace vListData
{

    /// <summary>
    /// Holds a per-instance cache of layouts plus the keypad row being edited; the shared static
    /// layouts it references are seen by every instance, so changes to them show up everywhere.
    /// </summary>
    public class ComponentKeyPad
    {
        /// <summary>
        /// Raised with an action name and the subcategory type whose layout changed; buildKeyPad
        /// passes "update" or "create", writeNow passes "change", and sendEvent passes whatever
        /// action its caller gives.
        /// </summary>
        public delegate void componentKeyPadChangedEventChangedEventDelegate(string actionName, SubCategory.eSubCategoryType cType);

        /// <summary>
        /// Static, so subscribers hear changes raised by every instance.
        /// </summary>
        public static event componentKeyPadChangedEventChangedEventDelegate componentKeyPadChangedEvent;

        /// <summary>
        /// Set by every buildKeyPad call and by the fit-size builders; getGid and getDesc look keys
        /// up in dAll under this type.
        /// </summary>
        public SubCategory.eSubCategoryType CurrentType { get; set; }
        public string color { get; set; }

        /// <summary>
        /// The key-column properties read from row, the keypad row loaded by readKeys, and give an
        /// empty string when no row is loaded; the cast expects a text value, not DBNull, in the
        /// column.
        /// </summary>
        public string KeyDesc
        {
            get { return row != null ? (string)row["desc"] : ""; }
            // Setting any of these properties saves through writeNow, which targets
            // table.components.GID rather than the component this row was read for, then reloads
            // row and rebuilds the pad.
            set { writeNow("desc", value); }
        }
        public string KeyDescStr => res.Str("Description");
        public string KeyGroup
        {
            get { return row != null ? (string)row["group"] : ""; }
            set { writeNow("group", value); }
        }
        public string KeyGroupStr => res.Str("Group");
        public string KeyValDefault
        {
            get { return row != null ? (string)row["key_default"] : ""; }
            set { writeNow("key_default", value); }
        }
        public string KeyValDefined
        {
            get { return row != null ? (string)row["key_defined"] : ""; }
            set { writeNow("key_defined", value); }
        }

        public string KeyDefaultImage
        {
            get { return row != null ? (string)row["png_default"] : ""; }
            set { writeNow("png_default", value); }
        }
        public string KeyDefaultImageStr => res.Str("Default Image");
        public string KeyDefinedImage
        {
            get { return row != null ? (string)row["png_defined"] : ""; }
            set { writeNow("png_defined", value); }
        }
        public string KeyDefinedImageStr => res.Str("Image");

        public string hideImages { get; set; } = "";
        public string imgBtnEnter { get; set; } = "";

        /// <summary>
        /// Button captions: each reads the description of the matching key in the current dPad, so
        /// they change whenever dPad is switched to another layout. For example BtnDiv shows "¼"
        /// while the one-character length layout is current and "/" under the three-character one.
        /// </summary>
        public string BtnDiv => getKey("Divide");
        public string BtnMinus => getKey("Subtract");
        public string BtnPlus => getKey("Add");
        public string BtnEnter => getKey("Return");
        public string BtnMult => getKey("Multiply");
        public string BtnDot => getKey("Decimal");
        public string Btn0 => getKey("NumPad0");
        public string Btn1 => getKey("NumPad1");
        public string Btn2 => getKey("NumPad2");
        public string Btn3 => getKey("NumPad3");
        public string Btn4 => getKey("NumPad4");
        public string Btn5 => getKey("NumPad5");
        public string Btn6 => getKey("NumPad6");
        public string Btn7 => getKey("NumPad7");
        public string Btn8 => getKey("NumPad8");
        public string Btn9 => getKey("NumPad9");
        public string BtnNum => getKey("NumLock");

        /// <summary>
        /// Returns "" for a key absent from dPad, and "X" when the lookup throws, which happens
        /// when a null entry is stored under the key.
        /// </summary>
        private string getKey(string key)
        {
            if (!dPad.ContainsKey(key))
                return "";
            try
            {
                return dPad[key].desc;
            }
            catch
            {
                return "X";
            }
        }

        public string imgBtn0 { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btn0.png";
        public string imgBtn1 { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btn1.png";
        public string imgBtn2 { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btn2.png";
        public string imgBtn3 { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btn3.png";
        public string imgBtn4 { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btn4.png";
        public string imgBtn5 { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btn5.png";
        public string imgBtn6 { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btn6.png";
        public string imgBtn7 { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btn7.png";
        public string imgBtn8 { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btn8.png";
        public string imgBtn9 { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btn9.png";
        public string imgBtnDot { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btnDot.png";
        public string imgBtnPlus { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btnPlus.png";
        public string imgBtnMinus { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btnMinus.png";
        public string imgBtnMult { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btnMult.png";
        public string imgBtnDiv { get; set; } = @"C:\ProgramData\Zenvizo\Resources\Btn\btnDiv.png";


        /// <summary>
        /// Maps button names to key names for the plain keypad; "none" maps to "None".
        /// </summary>
        public Dictionary<string, string> dKeyPadSimple { get; } = new Dictionary<string, string>() {
            {"none","None"},
            {"btn0","NumPad0"},
            {"btn1","NumPad1"},
            {"btn2","NumPad2"},
            {"btn3","NumPad3"},
            {"btn4","NumPad4"},
            {"btn5","NumPad5"},
            {"btn6","NumPad6"},
            {"btn7","NumPad7"},
            {"btn8","NumPad8"},
            {"btn9","NumPad9"},
            {"btnDiv","Divide"},
            {"btnMinus","Subtract"},
            {"btnPlus","Add"},
            {"btnEnter","Return"},
            {"btnMult","Multiply"},
            {"btnDot","Decimal"},
            {"btnNum","NumLock"},
     };
        /// <summary>
        /// The same mapping extended with the NumLock-off meanings: a name with a trailing
        /// underscore gives the navigation key on the same button, for example btn8_ gives Up.
        /// </summary>
        public Dictionary<string, string> dKeyPad { get; } = new Dictionary<string, string>() {
            {"none","None"},
            {"btn0","NumPad0"},
            {"btn1","NumPad1"},
            {"btn2","NumPad2"},
            {"btn3","NumPad3"},
            {"btn4","NumPad4"},
            {"btn5","NumPad5"},
            {"btn6","NumPad6"},
            {"btn7","NumPad7"},
            {"btn8","NumPad8"},
            {"btn9","NumPad9"},
             {"btnDiv","Divide"},
            {"btnMinus","Subtract"},
            {"btnPlus","Add"},
            {"btnEnter","Return"},
            {"btnMult","Multiply"},
            {"btnDot","Decimal"},
            {"btnNum","NumLock"},
            {"btnMinus_","Delete"},
            {"btn0_","Insert"},
            {"btn1_","End"},
            {"btn2_","Down"},
            {"btn3_","PgDn"},
            {"btn4_","Left"},
            {"btn5_","NumPad5"},
            {"btn6_","Right"},
            {"btn7_","Home"},
            {"btn8_","Up"},
            {"btn9_","PgUp"},
        };
        /// <summary>
        /// Reverse lookup from a navigation key name to its underscore button name; here btn5_ is
        /// reached from "Clear", while dKeyPad maps btn5_ to "NumPad5".
        /// </summary>
        public Dictionary<string, string> dNumKey { get; } =  new Dictionary<string, string>() {
        {"Delete", "btnMinus_" },
        {"Insert","btn0_" },
        {"End","btn1_" },
        {"Down","btn2_" },
        {"PgDn", "btn3_" },
        {"Left", "btn4_" },
        {"Clear", "btn5_" },
        {"Right", "btn6_" },
        {"Home", "btn7_" },
        {"Up", "btn8_" },
        {"PgUp","btn9_" },
    };
        /// <summary>
        /// Function-key entries: desc is the caption and gid carries the action name, so F1 shows
        /// "Add Line" with gid "AddLine". This table is not placed in dAll.
        /// </summary>
        public static Dictionary<string, KeyPad> dFunctionKeys_ = new Dictionary<string, KeyPad>()
        {
            {"F1", new KeyPad("F1", SubCategory.eSubCategoryType.FunctionKeys,"Add Line","AddLine")},
            {"F2", new KeyPad("F2", SubCategory.eSubCategoryType.FunctionKeys,"Add Piece","AddPiece")},
            {"F3", new KeyPad("F3", SubCategory.eSubCategoryType.FunctionKeys,"Add Outlet","AddOutlet")},
        };

        /// <summary>
        /// Choices for the MakeOn dropdown, keyed by the numpad key that selects each one.
        /// </summary>
        public static Dictionary<string,string> dmakeon = new Dictionary<string, string>
        {
            { "NumPad1", "No"},
            { "NumPad2","Yes"},
            { "NumPad3","BH"},
        };
        /// <summary>
        /// MakeOn layout: three keys giving N, Y or B as gid, plus a "dropdown" entry whose KeyPad
        /// carries dmakeon as its list.
        /// </summary>
        public static Dictionary<string, KeyPad> dMakeon_ = new Dictionary<string, KeyPad>()
        {
            {"NumPad1", new KeyPad("NumPad1", SubCategory.eSubCategoryType.MakeOn,"No","N")},
            {"NumPad2", new KeyPad("NumPad2", SubCategory.eSubCategoryType.MakeOn,"Yes","Y")},
            {"NumPad3", new KeyPad("NumPad3", SubCategory.eSubCategoryType.MakeOn,"BH","B")},
            {"dropdown", new KeyPad("dropdown",SubCategory.eSubCategoryType.MakeOn,"","","","",0,0,0,0,dmakeon)}
        };

        /// <summary>
        /// Length layout with three-character operators. In these entries desc is what the button
        /// shows and gid is the text it yields, so Divide shows "/" and yields " /" with a leading
        /// space, while Add yields "+" without one. Delete and Back carry empty text.
        /// </summary>
        public static Dictionary<string, KeyPad> dLength_3Char = new Dictionary<string, KeyPad>()
        {
            {"NumPad0", new KeyPad("NumPad0", SubCategory.eSubCategoryType.RunLength,"0","0")},
            {"NumPad1", new KeyPad("NumPad1", SubCategory.eSubCategoryType.RunLength,"1","1")},
            {"NumPad2", new KeyPad("NumPad2", SubCategory.eSubCategoryType.RunLength,"2","2")},
            {"NumPad3", new KeyPad("NumPad3", SubCategory.eSubCategoryType.RunLength,"3","3")},
            {"NumPad4", new KeyPad("NumPad4", SubCategory.eSubCategoryType.RunLength,"4","4")},
            {"NumPad5", new KeyPad("NumPad5", SubCategory.eSubCategoryType.RunLength,"5","5")},
            {"NumPad6", new KeyPad("NumPad6", SubCategory.eSubCategoryType.RunLength,"6","6")},
            {"NumPad7", new KeyPad("NumPad7", SubCategory.eSubCategoryType.RunLength,"7","7")},
            {"NumPad8", new KeyPad("NumPad8", SubCategory.eSubCategoryType.RunLength,"8","8")},
            {"NumPad9", new KeyPad("NumPad9", SubCategory.eSubCategoryType.RunLength,"9","9")},
            {"Divide", new KeyPad("Divide",SubCategory.eSubCategoryType.RunLength,"/"," /")},
            {"Multiply", new KeyPad("Multiply",SubCategory.eSubCategoryType.RunLength,"*"," *")},
            {"Subtract", new KeyPad("Subtract",SubCategory.eSubCategoryType.RunLength,"-"," -")},
            {"Add", new KeyPad("Add",SubCategory.eSubCategoryType.RunLength,"+","+")},
            {"Decimal", new KeyPad("Decimal",SubCategory.eSubCategoryType.RunLength,".",".")},
            {"Delete", new KeyPad("Delete",SubCategory.eSubCategoryType.RunLength,"","")},
            {"Back", new KeyPad("Back",SubCategory.eSubCategoryType.RunLength,"","")},

        };
        /// <summary>
        /// The three fraction strings that dLength_1Char yields, each with the same leading space
        /// as that table's gid values.
        /// </summary>
        public static List<string> oneCharFract = new List<string>
            {
              " ¼"," ½"," ¾"
            };
        /// <summary>
        /// Length layout selected when LengthKeyPadType is 1: Divide, Multiply and Subtract yield
        /// quarter, half and three-quarter fractions, and Add shows "Feet" and yields a single
        /// quote mark.
        /// </summary>
        public static Dictionary<string, KeyPad> dLength_1Char = new Dictionary<string, KeyPad>()
        {
            {"NumPad0", new KeyPad("NumPad0", SubCategory.eSubCategoryType.RunLength,"0","0")},
            {"NumPad1", new KeyPad("NumPad1", SubCategory.eSubCategoryType.RunLength,"1","1")},
            {"NumPad2", new KeyPad("NumPad2", SubCategory.eSubCategoryType.RunLength,"2","2")},
            {"NumPad3", new KeyPad("NumPad3", SubCategory.eSubCategoryType.RunLength,"3","3")},
            {"NumPad4", new KeyPad("NumPad4", SubCategory.eSubCategoryType.RunLength,"4","4")},
            {"NumPad5", new KeyPad("NumPad5", SubCategory.eSubCategoryType.RunLength,"5","5")},
            {"NumPad6", new KeyPad("NumPad6", SubCategory.eSubCategoryType.RunLength,"6","6")},
            {"NumPad7", new KeyPad("NumPad7", SubCategory.eSubCategoryType.RunLength,"7","7")},
            {"NumPad8", new KeyPad("NumPad8", SubCategory.eSubCategoryType.RunLength,"8","8")},
            {"NumPad9", new KeyPad("NumPad9", SubCategory.eSubCategoryType.RunLength,"9","9")},
            {"Divide", new KeyPad("Divide",SubCategory.eSubCategoryType.RunLength,"¼"," ¼")},
            {"Multiply", new KeyPad("Multiply",SubCategory.eSubCategoryType.RunLength,"½"," ½")},
            {"Subtract", new KeyPad("Subtract",SubCategory.eSubCategoryType.RunLength,"¾"," ¾")},
            {"Add", new KeyPad("Add",SubCategory.eSubCategoryType.RunLength,"Feet","'")},
            {"Decimal", new KeyPad("Decimal",SubCategory.eSubCategoryType.RunLength,".",".")},
            {"Delete", new KeyPad("Delete",SubCategory.eSubCategoryType.RunLength,"","")},
            {"Back", new KeyPad("Back",SubCategory.eSubCategoryType.RunLength,"","")},

        };

        /// <summary>
        /// Notes layout: digits yield themselves, and Divide, Multiply and Subtract yield the
        /// action names AddLine, AddPiece and AddOutlet; Add, Delete and Back yield empty text.
        /// </summary>
        public static Dictionary<string, KeyPad> dNotes_ = new Dictionary<string, KeyPad>()
        {
            {"NumPad0", new KeyPad("NumPad0", SubCategory.eSubCategoryType.Notes,"0","0")},
            {"NumPad1", new KeyPad("NumPad1", SubCategory.eSubCategoryType.Notes,"1","1")},
            {"NumPad2", new KeyPad("NumPad2", SubCategory.eSubCategoryType.Notes,"2","2")},
            {"NumPad3", new KeyPad("NumPad3", SubCategory.eSubCategoryType.Notes,"3","3")},
            {"NumPad4", new KeyPad("NumPad4", SubCategory.eSubCategoryType.Notes,"4","4")},
            {"NumPad5", new KeyPad("NumPad5", SubCategory.eSubCategoryType.Notes,"5","5")},
            {"NumPad6", new KeyPad("NumPad6", SubCategory.eSubCategoryType.Notes,"6","6")},
            {"NumPad7", new KeyPad("NumPad7", SubCategory.eSubCategoryType.Notes,"7","7")},
            {"NumPad8", new KeyPad("NumPad8", SubCategory.eSubCategoryType.Notes,"8","8")},
            {"NumPad9", new KeyPad("NumPad9", SubCategory.eSubCategoryType.Notes,"9","9")},
            {"Divide", new KeyPad("Divide",SubCategory.eSubCategoryType.Notes,"Add  Line  ","AddLine")},
            {"Multiply", new KeyPad("Multiply",SubCategory.eSubCategoryType.Notes,"Add Piece","AddPiece")},
            {"Subtract", new KeyPad("Subtract",SubCategory.eSubCategoryType.Notes,"Add Outlet","AddOutlet")},
            {"Add", new KeyPad("Add",SubCategory.eSubCategoryType.Notes,"","")},
            {"Decimal", new KeyPad("Decimal",SubCategory.eSubCategoryType.Notes,".",".")},
            {"Delete", new KeyPad("Delete",SubCategory.eSubCategoryType.Notes,"","")},
            {"Back", new KeyPad("Back",SubCategory.eSubCategoryType.Notes,"","")},
        };
        /// <summary>
        /// Same as dNotes_ except that Subtract yields "-" instead of AddOutlet; its entries are
        /// still tagged with the Notes type although dAll files the table under NotesThread.
        /// </summary>
        public static Dictionary<string, KeyPad> dNotesThread_ = new Dictionary<string, KeyPad>()
        {
            {"NumPad0", new KeyPad("NumPad0", SubCategory.eSubCategoryType.Notes,"0","0")},
            {"NumPad1", new KeyPad("NumPad1", SubCategory.eSubCategoryType.Notes,"1","1")},
            {"NumPad2", new KeyPad("NumPad2", SubCategory.eSubCategoryType.Notes,"2","2")},
            {"NumPad3", new KeyPad("NumPad3", SubCategory.eSubCategoryType.Notes,"3","3")},
            {"NumPad4", new KeyPad("NumPad4", SubCategory.eSubCategoryType.Notes,"4","4")},
            {"NumPad5", new KeyPad("NumPad5", SubCategory.eSubCategoryType.Notes,"5","5")},
            {"NumPad6", new KeyPad("NumPad6", SubCategory.eSubCategoryType.Notes,"6","6")},
            {"NumPad7", new KeyPad("NumPad7", SubCategory.eSubCategoryType.Notes,"7","7")},
            {"NumPad8", new KeyPad("NumPad8", SubCategory.eSubCategoryType.Notes,"8","8")},
            {"NumPad9", new KeyPad("NumPad9", SubCategory.eSubCategoryType.Notes,"9","9")},
            {"Divide", new KeyPad("Divide",SubCategory.eSubCategoryType.Notes,"Add  Line  ","AddLine")},
            {"Multiply", new KeyPad("Multiply",SubCategory.eSubCategoryType.Notes,"Add Piece","AddPiece")},
            {"Subtract", new KeyPad("Subtract",SubCategory.eSubCategoryType.Notes,"-","-")},
            {"Add", new KeyPad("Add",SubCategory.eSubCategoryType.Notes,"","")},
            {"Decimal", new KeyPad("Decimal",SubCategory.eSubCategoryType.Notes,".",".")},
            {"Delete", new KeyPad("Delete",SubCategory.eSubCategoryType.Notes,"","")},
            {"Back", new KeyPad("Back",SubCategory.eSubCategoryType.Notes,"","")},
        };

        /// <summary>
        /// Quantity layout, with the same keys and operator texts as dLength_3Char but tagged Qty.
        /// </summary>
        public static Dictionary<string, KeyPad> dQty_ = new Dictionary<string, KeyPad>()
        {
            {"NumPad0", new KeyPad("NumPad0", SubCategory.eSubCategoryType.Qty,"0","0")},
            {"NumPad1", new KeyPad("NumPad1", SubCategory.eSubCategoryType.Qty,"1","1")},
            {"NumPad2", new KeyPad("NumPad2", SubCategory.eSubCategoryType.Qty,"2","2")},
            {"NumPad3", new KeyPad("NumPad3", SubCategory.eSubCategoryType.Qty,"3","3")},
            {"NumPad4", new KeyPad("NumPad4", SubCategory.eSubCategoryType.Qty,"4","4")},
            {"NumPad5", new KeyPad("NumPad5", SubCategory.eSubCategoryType.Qty,"5","5")},
            {"NumPad6", new KeyPad("NumPad6", SubCategory.eSubCategoryType.Qty,"6","6")},
            {"NumPad7", new KeyPad("NumPad7", SubCategory.eSubCategoryType.Qty,"7","7")},
            {"NumPad8", new KeyPad("NumPad8", SubCategory.eSubCategoryType.Qty,"8","8")},
            {"NumPad9", new KeyPad("NumPad9", SubCategory.eSubCategoryType.Qty,"9","9")},
            {"Divide", new KeyPad("Divide",SubCategory.eSubCategoryType.Qty,"/"," /")},
            {"Multiply", new KeyPad("Multiply",SubCategory.eSubCategoryType.Qty,"*"," *")},
            {"Subtract", new KeyPad("Subtract",SubCategory.eSubCategoryType.Qty,"-"," -")},
            {"Add", new KeyPad("Add",SubCategory.eSubCategoryType.Qty,"+","+")},
            {"Decimal", new KeyPad("Decimal",SubCategory.eSubCategoryType.Qty,".",".")},
            {"Delete", new KeyPad("Delete",SubCategory.eSubCategoryType.Qty,"","")},
            {"Back", new KeyPad("Back",SubCategory.eSubCategoryType.Qty,"","")},

        };

        /// <summary>
        /// Fallback layout for UnKnown: operators yield themselves without leading spaces, and it
        /// has an "Enter" entry but no Delete or Back.
        /// </summary>
        public static Dictionary<string, KeyPad> dDefault = new Dictionary<string, KeyPad>()
        {
            {"NumPad0", new KeyPad("NumPad0", SubCategory.eSubCategoryType.UnKnown,"0","0")},
            {"NumPad1", new KeyPad("NumPad1", SubCategory.eSubCategoryType.UnKnown,"1","1")},
            {"NumPad2", new KeyPad("NumPad2", SubCategory.eSubCategoryType.UnKnown,"2","2")},
            {"NumPad3", new KeyPad("NumPad3", SubCategory.eSubCategoryType.UnKnown,"3","3")},
            {"NumPad4", new KeyPad("NumPad4", SubCategory.eSubCategoryType.UnKnown,"4","4")},
            {"NumPad5", new KeyPad("NumPad5", SubCategory.eSubCategoryType.UnKnown,"5","5")},
            {"NumPad6", new KeyPad("NumPad6", SubCategory.eSubCategoryType.UnKnown,"6","6")},
            {"NumPad7", new KeyPad("NumPad7", SubCategory.eSubCategoryType.UnKnown,"7","7")},
            {"NumPad8", new KeyPad("NumPad8", SubCategory.eSubCategoryType.UnKnown,"8","8")},
            {"NumPad9", new KeyPad("NumPad9", SubCategory.eSubCategoryType.UnKnown,"9","9")},
            {"Divide", new KeyPad("Divide",SubCategory.eSubCategoryType.UnKnown,"/","/")},
            {"Multiply", new KeyPad("Multiply",SubCategory.eSubCategoryType.UnKnown,"*","*")},
            {"Subtract", new KeyPad("Subtract",SubCategory.eSubCategoryType.UnKnown,"-","-")},
            {"Add", new KeyPad("Add",SubCategory.eSubCategoryType.UnKnown,"+","+")},
            {"Decimal", new KeyPad("Decimal",SubCategory.eSubCategoryType.UnKnown,".",".")},
            {"Enter", new KeyPad("Delete",SubCategory.eSubCategoryType.UnKnown,"Enter","Enter") },
        };
        #region keypads

        /// <summary>
        /// Cache of layouts by subcategory type. Database-backed types start as empty dictionaries
        /// that buildKeyPad fills in place. MakeOn, Notes, NotesThread, Qty and UnKnown point at
        /// the shared static tables, and buildLengthKeypad swaps the three length types to a static
        /// table. A type missing here makes cacheReset, getGid and getDesc throw
        /// KeyNotFoundException, and makes buildKeyPad return an uncached empty pad.
        /// </summary>
        public Dictionary<SubCategory.eSubCategoryType, Dictionary<string, KeyPad>> dAll = new Dictionary<SubCategory.eSubCategoryType, Dictionary<string, KeyPad>>()
        {
            {SubCategory.eSubCategoryType.Color, new Dictionary<string, KeyPad>()},
            {SubCategory.eSubCategoryType.EndPrep, new Dictionary<string, KeyPad>()},
            {SubCategory.eSubCategoryType.EndPrepThread, new Dictionary<string, KeyPad>()},
            {SubCategory.eSubCategoryType.WeldOutlet, new Dictionary<string, KeyPad>()},
            {SubCategory.eSubCategoryType.WeldDiameter, new Dictionary<string, KeyPad>()},
            {SubCategory.eSubCategoryType.ThreadDiameter,new Dictionary<string, KeyPad>() },
            {SubCategory.eSubCategoryType.WeldFittingSize, new Dictionary<string, KeyPad>()},
            {SubCategory.eSubCategoryType.ThreadFittingSizes, new Dictionary<string, KeyPad>()},
            {SubCategory.eSubCategoryType.Fitting, new Dictionary<string, KeyPad>()},
            {SubCategory.eSubCategoryType.WeldPipe, new Dictionary<string, KeyPad>()},
            {SubCategory.eSubCategoryType.ThreadPipe, new Dictionary<string, KeyPad>()},
            {SubCategory.eSubCategoryType.ISPDrop, new Dictionary<string, KeyPad>()},
            {SubCategory.eSubCategoryType.ISPropDiameter, new Dictionary<string, KeyPad>()},
            {SubCategory.eSubCategoryType.ISPDropFitting, new Dictionary<string, KeyPad>()},
            {SubCategory.eSubCategoryType.WeldFitPosition,new Dictionary<string, KeyPad>() },
            {SubCategory.eSubCategoryType.WeldFitPositionAll,new Dictionary<string, KeyPad>() },
            { SubCategory.eSubCategoryType.Length,new Dictionary<string, KeyPad>() },
            { SubCategory.eSubCategoryType.CenterLength,new Dictionary<string, KeyPad>() },
            { SubCategory.eSubCategoryType.RunLength,new Dictionary<string, KeyPad>() },
            { SubCategory.eSubCategoryType.MakeOn,dMakeon_ },
            { SubCategory.eSubCategoryType.Notes,dNotes_ },
            { SubCategory.eSubCategoryType.NotesThread,dNotesThread_ },
            { SubCategory.eSubCategoryType.Qty,dQty_ },
            { SubCategory.eSubCategoryType.UnKnown,dDefault },
        };

        /// <summary>
        /// The layout currently shown; usually the same dictionary object as an entry in dAll, so
        /// adding to it or clearing it changes the cache too.
        /// </summary>
        public Dictionary<string, KeyPad> dPad = new Dictionary<string, KeyPad>();
        /// <summary>
        /// Dropdown list for the pad being built by buildKeyPad; it is replaced with a new
        /// dictionary at each fresh build, and that build's "dropdown" KeyPad keeps a reference to
        /// it.
        /// </summary>
        public Dictionary<string, string> dropDown = new Dictionary<string, string>();
        #endregion
        /// <summary>
        /// Subscribes to four static events; each instance created adds its own handlers, and those
        /// events keep the instance reachable while they hold them.
        /// </summary>
        public ComponentKeyPad()
        {
            vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            Components.componentChangedEvent += Components_componentChangedEvent;
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;
        }

        /// <summary>
        /// Only the LengthKeyPadType setting affects this class; a change to it re-selects the
        /// static length tables.
        /// </summary>
        private void Config_vList_configurationChangedEvent(string config)
        {
            if (config == "LengthKeyPadType")
            {
                buildLengthKeypad();
            }
        }

        /// <summary>
        /// Maps configuration action names to the layout they feed and rebuilds that layout. It
        /// acts on the instance held by table.componentKeyPad, which need not be this one;
        /// ThreadColor and Color both clear the same Color cache.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            switch (actionName)
            {
                case "ThreadPipeCom":
                    table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.ThreadPipe); break;
                case "WeldPipeCom":
                    table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.WeldPipe); break;
                case "ThreadColor" :
                case "Color":
                    table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.Color); break;
                case "EndPrep":
                    table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.EndPrep); break;
                case "ThreadEndPrep":
                    table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.EndPrepThread); break;
                case "WeldDiameter":
                    table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.WeldDiameter); break;
                case "ThreadDiameter":
                    table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.ThreadDiameter); break;
            }
        }

        /// <summary>
        /// On "close" the loaded keypad row and dt are dropped, so the key properties fall back to
        /// empty strings. Any other action rebuilds the five config-driven database layouts, then
        /// the fit positions and the length layout selection.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
            {
                row = null;
                dt = null;
                return;
            }
            cacheReset(SubCategory.eSubCategoryType.ThreadPipe);
            cacheReset(SubCategory.eSubCategoryType.WeldPipe);
            cacheReset(SubCategory.eSubCategoryType.Color);
            cacheReset(SubCategory.eSubCategoryType.EndPrep);
            cacheReset(SubCategory.eSubCategoryType.EndPrepThread);
            buildFitPositions();
            buildLengthKeypad();
        }

        /// <summary>
        /// Ignored while no project is open. Otherwise it reruns the full project-change rebuild,
        /// passing an empty action so the close branch is skipped, then also rebuilds Fitting and
        /// WeldOutlet, which the project path leaves alone.
        /// </summary>
        private void Components_componentChangedEvent(string actionName, string gid)
        {
            if (vList.helpers.fileManager.isNotOpened) return;
            FileManager_projectChangedEvent("", false);
            cacheReset(SubCategory.eSubCategoryType.Fitting);
            cacheReset(SubCategory.eSubCategoryType.WeldOutlet);
            // When this returns, CurrentType is WeldOutlet from the last cacheReset, while dPad
            // points at the WeldFitPositionAll table that buildFitPositions assigned last.
            buildFitPositions();
            buildLengthKeypad();
        }

        public readonly string TableName = "components_keypad";

        public DataTable dt { get; set; }

        /// <summary>
        /// Keypad row of the component last passed to readKeys, or null when that component had
        /// none or the project was closed.
        /// </summary>
        DataRow row;

        /// <summary>
        /// Empties the cached layout in place and rebuilds it. The static tables referenced from
        /// dAll (dMakeon_, dNotes_, dNotesThread_, dQty_, dDefault and the length layouts) are
        /// shared by every instance and not read from the database, so they are kept as they are.
        /// </summary>
        public void cacheReset(SubCategory.eSubCategoryType cType)
        {
            // The check compares references, so it tells a shared static table apart from a cache
            // dictionary even when both are empty. For example, after buildLengthKeypad a reset of
            // RunLength leaves dLength_3Char intact and only reselects it.
            if (!new[] { dMakeon_, dNotes_, dNotesThread_, dQty_, dDefault, dLength_1Char, dLength_3Char }.Contains(dAll[cType]))
                dAll[cType].Clear();
            buildKeyPad(cType);
        }

        /// <summary>
        /// Finds the subcategory type code of the given component and builds the layout for that
        /// type; the gid goes through sqlText so embedded quotes stay inside the literal.
        /// </summary>
        public void read(string componentGid)
        {
            string query = $@"select s.type_code from {table.subCategory.TableName} s " +
                   $" join {table.components.TableName} c on c.subcategory_gid=s.gid " +
                   $" where c.gid ='{sqlText(componentGid)}' " ;
            var dtbl = SqlUtils.read(query);
            if (dtbl.Rows.Count == 0)
            {
                warn(eApp.vList, "components_keypad.read() no items found");
                return;
            }
            // type_code comes back as a 64-bit integer, so it is unboxed as Int64 before the enum
            // cast; unboxing it straight to the enum would throw.
            buildKeyPad((SubCategory.eSubCategoryType)(Int64)dtbl.Rows[0]["type_code"]);

        }
        /// <summary>
        /// Loads the component's components_keypad row, joined with its components row so columns
        /// from both are present; with several matches only the first is kept.
        /// </summary>
        public void readKeys(string componentGid)
        {
            string query = $"select * from {TableName} " +
                          $" join components c on c.gid=components_keypad.component_gid " +
                          $" where component_gid ='{sqlText(componentGid)}' " ;
            var dtbl = SqlUtils.read(query);
            if (dtbl.Rows.Count == 0)
            {
                row = null;
            }
            else
                row = dtbl.Rows[0];

        }

        /// <summary>
        /// Saves one column for the component in table.components.GID; newVal must be a string or
        /// null, since the cast throws for other types. The layout rebuilt is the one for
        /// table.subCategory.Type.
        /// </summary>
        public void writeNow(string index, object newVal)
        {
            insert(index, (string)newVal, table.components.GID);
            var eType = (int)table.subCategory.Type;
            cacheReset((SubCategory.eSubCategoryType)eType);
            // cacheReset has already set CurrentType to eType inside buildKeyPad, so this branch
            // runs; the second build normally finds the filled cache and raises "update" before
            // "change" is raised.
            if ((int)CurrentType == eType)
            {
                buildKeyPad((SubCategory.eSubCategoryType)eType);
                componentKeyPadChangedEvent?.Invoke("change", (SubCategory.eSubCategoryType)eType);
            }
        }
        /// <summary>
        /// Doubles single quotes so the text can sit inside a single-quoted SQL literal, e.g. 2'6
        /// becomes 2''6. Null stays null, which string interpolation and concatenation render as an
        /// empty string.
        /// </summary>
        private static string sqlText(string text)
        {
            return text?.Replace("'", "''");
        }
        /// <summary>
        /// Wraps a column name in double quotes and doubles any quotes inside, so key_default
        /// becomes "key_default"; null gives an empty quoted name.
        /// </summary>
        private static string sqlName(string name)
        {
            return "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// Writes one column of the component's keypad row, creating the row when the component has
        /// none. The new-row branch fills component_gid from table.components.GID and calls
        /// value.Replace, so it expects a non-null value; the update branch escapes through
        /// SqlUtils.fixText instead.
        /// </summary>
        void insert(string column, string value, string componentGid)
        {
            string guid, query;
            var sql1 = "select gid from '" + TableName + "' where component_gid='" + sqlText(componentGid) + "'";

            var val = SqlUtils.executeScalar(sql1, true);
            if (val == null)
            {
                guid = Guid.NewGuid().ToString();
                query = "replace into components_keypad (gid,component_gid," + sqlName(column) +
                               ") values ('" + guid + "','" +
                               sqlText(table.components.GID) + "','" + value.Replace("'", "''") + "'); ";
            }
            else
            {
                guid = (string)val;
                query = $"update components_keypad set {sqlName(column)} ='{SqlUtils.fixText(value)}' where gid='{sqlText(guid)}'; ";
            }
            // The change-tracking SQL from SqlUtils.updateChangeSql runs in the same batch as the
            // write.
            query += SqlUtils.updateChangeSql();
            SqlUtils.execute(query);
            // read runs buildKeyPad for the component's subcategory type, and readKeys then
            // refreshes row so the key properties show the stored value.
            read(componentGid);
            readKeys(componentGid);
        }
        /// <summary>
        /// Unlike insert, this keeps the existing gid and does not add the change-tracking SQL.
        /// An existing row has only this column changed; its other columns keep their values.
        /// </summary>
        public void insertDirect(string column, string value, string componentGid)
        {
            string query;
            var sql1 = "select gid from '" + TableName + "' where component_gid='" + sqlText(componentGid) + "'";
            var val = SqlUtils.executeScalar(sql1, true);
            string guid = val == null ? Guid.NewGuid().ToString() : (string)val;
            query = $"insert into components_keypad (gid,component_gid,{sqlName(column)}) values ('{sqlText(guid)}','{sqlText(componentGid)}','{value?.Replace("'", "''")}') " +
                $"on conflict(gid) do update set {sqlName(column)}=excluded.{sqlName(column)}; ";
            SqlUtils.execute(query);
            // Only read follows, so row is not refreshed by this call.
            read(componentGid);

        }
        /// <summary>
        /// Clears key_default rather than removing the row; key_defined and the image columns stay,
        /// so a component with a defined key keeps appearing in its layout.
        /// </summary>
        public void delete(string componentGid)
        {
            string query = $"update components_keypad  set key_default='' where component_gid='" + sqlText(componentGid) + "';" +
                  SqlUtils.updateChangeSql();
            SqlUtils.execute(query);
            read(componentGid);

        }

        /// <summary>
        /// Selects the layout for cType into dPad and fills it from the database on first use. A
        /// non-empty cached table is returned at once after raising "update". A fresh build raises
        /// "create" and returns null, so its result is reached through dPad or dAll. Unknown types
        /// get a new, uncached empty dPad.
        /// </summary>
        public Dictionary<string, KeyPad> buildKeyPad(SubCategory.eSubCategoryType cType)
        {

            // Set before any check, so even an unknown type or a failed build changes CurrentType.
            CurrentType = cType;
            if (dAll.Keys.Contains(cType))
            {
                dPad = this.dAll[cType];
            }
            else
            {
                dPad = new Dictionary<string, KeyPad>();
                return dPad;
            }
            // Fit-position types are filled only by buildFitPositions, so they are returned as
            // they stand, without any database read.
            if (cType == SubCategory.eSubCategoryType.WeldFitPosition || cType == SubCategory.eSubCategoryType.WeldFitPositionAll)
                return dPad;
            // Runs for cached and fresh layouts alike, before the cache check.
            table.subCategory.read(cType);
            if (dPad != null && dPad.Count > 0)
            {
                componentKeyPadChangedEvent?.Invoke("update", cType);
                return dPad;
            }
            try
            {
                string whereCat = "";
                // Replaces the field rather than clearing it, so the list held by a previously
                // built "dropdown" entry is left unchanged.
                dropDown = new Dictionary<string, string>();
                if (cType == SubCategory.eSubCategoryType.ISPDrop)
                {
                    whereCat = $" where subcategory.type_code='{(int)cType}' ";
                }
                else if (cType == SubCategory.eSubCategoryType.ThreadPipe)
                {
                    // Pipe and config-driven types start with a "default" key whose text comes
                    // from configuration and which is also added to the dropdown.
                    dPad["default"] = new KeyPad("default", cType, table.config.ThreadPipeTypeName, table.config.ThreadPipeCom);
                    dropDown["default"] = table.config.ThreadPipeTypeName;
                    // insertPipes adds Current0, Current1 and so on to the dPad and dropDown just
                    // set up, so it must run after both are assigned.
                    insertPipes(table.threadPieces.TableName);
                    whereCat = $" where subcategory.category_gid='{sqlText(table.config.ThreadPipeCategory)}' ";
                }
                else if (cType == SubCategory.eSubCategoryType.WeldPipe)
                {
                    dPad["default"] = new KeyPad("default", cType, table.config.WeldPipeTypeName, table.config.WeldPipeCom);
                    dropDown["default"] = table.config.WeldPipeTypeName;
                    insertPipes(table.weldOutlet.TableName);
                    whereCat = $" where subcategory.category_gid='{sqlText(table.config.WeldPipeCategory)}' ";
                }
                else if (cType == SubCategory.eSubCategoryType.EndPrep)
                {
                    dropDown["default"] = table.config.WeldEndPrep;
                    dPad["default"] = new KeyPad("default", cType, table.config.WeldEndPrep, table.config.WeldEndPrep);
                    whereCat = $" where subcategory.type_code='{(int)cType}' ";
                }
                else if (cType == SubCategory.eSubCategoryType.EndPrepThread)
                {
                    dropDown["default"] = table.config.ThreadEndPrep;
                    dPad["default"] = new KeyPad("default", cType, table.config.ThreadEndPrep, table.config.ThreadEndPrep);
                    whereCat = $" where subcategory.type_code='{(int)cType}' ";
                }
                else if (cType == SubCategory.eSubCategoryType.Color)
                {
                    dropDown["default"] = table.config.WeldColor;
                    dPad["default"] = new KeyPad("default", cType, table.config.WeldColor, table.config.WeldColor);
                    whereCat = $" where subcategory.type_code='{(int)cType}' ";
                }
                else if (cType == SubCategory.eSubCategoryType.ThreadDiameter)
                {
                    // Diameter defaults index AllDiameter by the configured diameter id; a missing
                    // id throws and ends the build in the catch below. The default's gid is the id
                    // as text, while the rows added below use the HiddenDiametersSubCat prefix.
                    dropDown["default"] = table.sizes.AllDiameter[table.config.ThreadDiameter];
                    dPad["default"] = new KeyPad("default", cType,
                    table.sizes.AllDiameter[table.config.ThreadDiameter], table.config.ThreadDiameter.ToString());
                    whereCat = $" where subcategory.gid='{sqlText(config_vList.HiddenDiametersSubCat)}' ";
                }
                else if (cType == SubCategory.eSubCategoryType.WeldDiameter)
                {
                    dropDown["default"] = table.sizes.AllDiameter[table.config.WeldDiameter];
                    dPad["default"] = new KeyPad("default", cType, table.sizes.AllDiameter[table.config.WeldDiameter],
                        table.config.WeldDiameter.ToString());
                    whereCat = $" where subcategory.gid='{sqlText(config_vList.HiddenDiametersSubCat)}' ";
                }
                else if (cType == SubCategory.eSubCategoryType.ISPropDiameter)
                {
                    dropDown["default"] = table.sizes.AllDiameter[table.config.ISPDropDiameter];
                    dPad["default"] = new KeyPad("default", cType, table.sizes.AllDiameter[table.config.ISPDropDiameter],
                        table.config.ISPDropDiameter.ToString());
                    whereCat = $" where subcategory.gid='{sqlText(config_vList.HiddenDiametersSubCat)}' ";
                }
                else if (cType == SubCategory.eSubCategoryType.WeldOutlet)
                {
                    // Outlets and fittings are filtered by the subcategory gid held in
                    // configuration rather than by type code.
                    whereCat = $" where subcategory.gid='{sqlText(table.config.WeldFittingSubCategoryGID)}' ";
                }
                else if (cType == SubCategory.eSubCategoryType.ISPDropFitting)
                {
                    whereCat = $" where subcategory.type_code='{((int)SubCategory.eSubCategoryType.ISPDropFitting).ToString()}' ";
                }
                else if (cType == SubCategory.eSubCategoryType.Fitting)
                {
                    whereCat = $" where subcategory.gid='{sqlText(table.config.ThreadFittingSubCategoryGID)}' ";
                }
                else
                {
                    whereCat = $" where subcategory.type_code='{((int)cType).ToString()}' ";
                }
                // whereCat starts with " where", so the trailing "AND" attaches to it. Rows whose
                // defined and default keys are both empty or 'None' have no key and are left out.
                string query = "select component_gid,id,desc,c.name as name,subcategory.short_name,pipe_code,cat.type as cat_type," +
                   "key_default,key_defined,png_default,png_defined from components_keypad " +
                   $"join components c on c.gid=components_keypad.component_gid " +
                   $"join subcategory on subcategory.gid = c.subcategory_gid  " +
                   $"join category cat on cat.gid=subcategory.category_gid {whereCat}" +
                   "AND ( (key_defined<>'' AND key_defined<>'None') OR (key_default<>'' AND key_default<>'None'));";

                foreach (DataRow dr in SqlUtils.read(query).Rows)
                {
                    // An empty key_defined falls back to key_default. A key_defined of 'None'
                    // passes the query filter when key_default is set and is kept as the key,
                    // since only an empty value falls back.
                    var key = dr["key_defined"].ToString();
                    if (key == "")
                        key = dr["key_default"].ToString();

                    var png = dr["png_defined"].ToString();
                    if (png == "")
                        png = dr["png_default"].ToString();

                    // desc must be text, not DBNull, for this cast; an empty one falls back to the
                    // component name.
                    string desc = (string)dr["desc"];
                    if (desc == "")
                        desc = dr["name"].ToString();

                    // Pipe entries get the category type in front, so a cat_type X and description
                    // Y give "X- Y".
                    switch (cType)
                    {
                        case SubCategory.eSubCategoryType.WeldPipe:
                            desc = (string)dr["cat_type"] + "- " + desc; break;
                        case SubCategory.eSubCategoryType.ThreadPipe:
                            desc = (string)dr["cat_type"] + "- " + desc; break;
                        case SubCategory.eSubCategoryType.Fitting:
                        case SubCategory.eSubCategoryType.WeldOutlet:
                            // Fitting and outlet entries get the short name and a hyphen in front
                            // unless the description contains "no fitting" in any letter case; the
                            // break after the if belongs to the switch and runs either way.
                            if (!desc.ToLower().Contains("no fitting"))
                                desc = (string)dr["short_name"] + "-" + desc; break;
                        case SubCategory.eSubCategoryType.ISPropDiameter:
                            // The id column is unboxed as long, so it must be an integer. Rows
                            // whose id is not among getISPDropDiameters are skipped, because
                            // continue here moves on to the next row of the foreach rather than
                            // leaving the switch.
                            var id = (long)dr["id"];
                            var diameters = table.components.getISPDropDiameters();
                            if (!diameters.Keys.Contains(id))
                                continue;

                            break;

                    }
                    // A single leading hyphen, as left by an empty short_name above, is dropped
                    // only from descriptions longer than two characters, so "-Tee" becomes "Tee"
                    // while "-A" stays.
                    if (desc.Length > 2 && desc.Substring(0, 1) == "-")
                        desc = desc.Substring(1);
                    // Diameter rows use the hidden-diameters subcategory gid joined to the row id
                    // by a hyphen, so id 4 gives that gid followed by "-4"; all other types use
                    // the component gid.
                    var gid = (cType == SubCategory.eSubCategoryType.WeldDiameter ||
                        cType == SubCategory.eSubCategoryType.ThreadDiameter ||
                        cType == SubCategory.eSubCategoryType.ISPropDiameter) ?
                        $"{config_vList.HiddenDiametersSubCat}-{((long)dr["id"]).ToString()}" :
                         (string)dr["component_gid"];
                    // Rows that share a key overwrite each other, so the last row read keeps that
                    // key.
                    dPad[key] = new KeyPad(key, cType, desc, gid, "", png);

                    // A "default" entry exists only for types that set one above, and each of
                    // those sets dropDown["default"] with it; rows whose description matches the
                    // default text stay on the keypad but are left out of the dropdown.
                    if (!dPad.ContainsKey("default") || dropDown["default"] != desc)
                    {
                        dropDown[key] = desc;
                    }
                }

                // Stored under "dropdown" and holding a reference to the dictionary currently in
                // the dropDown field.
                dPad["dropdown"] = new KeyPad("dropdown", cType, "", "", "", "", 0, 0, 0, 0, dropDown);

            }
            catch (Exception ex)
            {
                // A failed build is logged. If the table already gained entries, it stays cached,
                // so the next buildKeyPad for this type sees a non-empty pad and returns it
                // without retrying.
                fatal(eApp.vList, "buildKeyPad for eComponentType:" + cType.ToString() + " ex:" + ex.Message, true);
            }
            // Raised even after a failure; the method then returns null.
            componentKeyPadChangedEvent?.Invoke("create", CurrentType);
            return null;
        }
        /// <summary>
        /// Adds one key per distinct pipe type found in the given pieces table, named Current0,
        /// Current1 and so on in the order the rows come back. The description is built in SQL from
        /// the category type, "- " and the component name. Only the weldOutlet and threadPieces
        /// tables are accepted; any other name is logged and nothing is added.
        /// </summary>
        private void insertPipes(string tableName)
        {
            SubCategory.eSubCategoryType subType;
            if (tableName == table.weldOutlet.TableName)
                subType = SubCategory.eSubCategoryType.WeldPipe;
            else if (tableName == table.threadPieces.TableName)
                subType = SubCategory.eSubCategoryType.ThreadPipe;
            else
            {
                fatal(eApp.vList, "insertPipes Unknown table name", true);
                return;
            }
            // Grouping by pipe_type_gid gives one row per pipe type, and fitting subcategories are
            // excluded.
            string query =
                 $@"select pipe_type_gid as gid,cat.type||'- '||c.name  as desc  from {tableName} " +
                 $" join components c on c.gid = pipe_type_gid  " +
                 $" join subcategory on subcategory.gid = c.subcategory_gid " +
                 $" join category cat on cat.gid = subcategory.category_gid  " +
                 $" where subcategory.type_code !='{(int)SubCategory.eSubCategoryType.Fitting}' " +
                 $" group by pipe_type_gid ;";
            try
            {
                var dtable = SqlUtils.read(query);
                // Each pipe type gets its own key: "Current0", "Current1" and so on.
                int countIndex = 0;
                foreach (DataRow dr in dtable.Rows)
                {
                    var gid = (string)dr["gid"];
                    dPad["Current" + countIndex.ToString()] =
                          new KeyPad("Current" + countIndex.ToString(),
                          subType, (string)dr["desc"], gid);
                    dropDown["Current" + countIndex.ToString()] = (string)dr["desc"];
                    countIndex++;
                }

            }
            catch (Exception ex)
            {
                fatal(eApp.vList, "components keypad: insertPipes() ex:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Looks up the piece's diameter in weldpieces and fills the WeldFittingSize layout with
        /// the sizes available for that fitting and make-on choice. A missing piece is logged and
        /// leaves the layout untouched, though CurrentType has already changed.
        /// </summary>
        public void buildFitSizesWeld(string pieceGid, string fittingGid, string fitting, string make_on)
        {
            CurrentType = SubCategory.eSubCategoryType.WeldFittingSize;
            // diameter_id must be stored as an integer, since the scalar is unboxed as Int64.
            var val = SqlUtils.executeScalar("select diameter_id from weldpieces where gid='" + sqlText(pieceGid) + "'", true);
            if (val == null)
            {
                fatal(eApp.vList, "diameter_id not found:" + pieceGid, true);
                return;
            }
            buildFitSizes((Int64)val, fittingGid, fitting, make_on);
        }
        /// <summary>
        /// Same as buildFitSizesWeld, but reads the piece from ThreadPieces and fills
        /// ThreadFittingSizes.
        /// </summary>
        public void buildFitSizesThread(string pieceGid, string fittingGid, string fitting, string make_on)
        {
            CurrentType = SubCategory.eSubCategoryType.ThreadFittingSizes;
            var val = SqlUtils.executeScalar("select diameter_id from ThreadPieces where gid='" + sqlText(pieceGid) + "'", true);
            if (val == null)
            {
                fatal(eApp.vList, "diameter_id not found:" + pieceGid, true);
                return;
            }
            buildFitSizes((Int64)val, fittingGid, fitting, make_on);

        }
        /// <summary>
        /// Clears the cached table for CurrentType in place and numbers the returned sizes NumPad1,
        /// NumPad2 and so on in row order, so a tenth size gets NumPad10. Each entry carries the
        /// size name as desc, its gid, and the d1 to d4 values, which must be integers for the
        /// Int64 unboxing.
        /// </summary>
        private void buildFitSizes(Int64 diameterId, string fittingGid, string fitting, string make_on)
        {
            try
            {
                dPad = this.dAll[CurrentType];
                dPad.Clear();

                Dictionary<string, string> tempDrop = new Dictionary<string, string>();
                var sizesTable = table.componentParts.readAllSizesForFitting(fittingGid, fitting, diameterId, make_on);

                int countIndex = 1;
                foreach (DataRow dr in sizesTable.Rows)
                {
                    var key = "NumPad" + (countIndex++).ToString();
                    dPad[key] = new KeyPad(key, CurrentType,
                              (string)dr["name"], (string)dr["gid"], "", "", (Int64)dr["d1"], (Int64)dr["d2"], (Int64)dr["d3"], (Int64)dr["d4"]);
                    tempDrop[key] = (string)dr["name"];
                }

                // Unlike buildKeyPad, this method raises no event.
                dPad["dropdown"] = new KeyPad("dropdown", CurrentType, "", "", "", "", 0, 0, 0, 0, tempDrop);

            }
            catch (Exception ex)
            {
                fatal(eApp.vList, "buildFitSizesThread ex:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Reads the piece from ISPDropPieces but fills the ThreadFittingSizes table, so it shares
        /// that cache with buildFitSizesThread.
        /// </summary>
        public void buildFitSizesISPDrop(string pieceGid, string fittingGid, string fitting, string make_on)
        {
            CurrentType = SubCategory.eSubCategoryType.ThreadFittingSizes;
            var val = SqlUtils.executeScalar("select diameter_id from ISPDropPieces where gid='" + sqlText(pieceGid) + "'", true);
            if (val == null)
            {
                fatal(eApp.vList, "diameter_id not found:" + pieceGid, true);
                return;
            }
            buildFitSizesForIspDrop((Int64)val, fittingGid, fitting, make_on);

        }
        /// <summary>
        /// Same steps as buildFitSizes, on the table selected by CurrentType.
        /// </summary>
        private void buildFitSizesForIspDrop(Int64 diameterId, string fittingGid, string fitting, string make_on)
        {
            try
            {
                dPad = this.dAll[CurrentType];
                dPad.Clear();

                Dictionary<string, string> tempDrop = new Dictionary<string, string>();
                var sizesTable = table.componentParts.readAllSizesForFitting(fittingGid, fitting, diameterId, make_on);

                int countIndex = 1;
                foreach (DataRow dr in sizesTable.Rows)
                {
                    var key = "NumPad" + (countIndex++).ToString();
                    dPad[key] = new KeyPad(key, CurrentType,
                              (string)dr["name"], (string)dr["gid"], "", "", (Int64)dr["d1"], (Int64)dr["d2"], (Int64)dr["d3"], (Int64)dr["d4"]);
                    tempDrop[key] = (string)dr["name"];
                }

                dPad["dropdown"] = new KeyPad("dropdown", CurrentType, "", "", "","", 0, 0, 0, 0, tempDrop);

            }
            catch (Exception ex)
            {
                fatal(eApp.vList, "buildFitSizesThread ex:" + ex.Message, true);
            }
        }

        /// <summary>
        /// All three length types share one static table, chosen by LengthKeyPadType: 1 selects the
        /// one-character fraction layout, any other value the three-character layout.
        /// </summary>
        public void buildLengthKeypad()
        {
            // Each assignment stores a reference to a shared static table, replacing the empty
            // dictionary dAll starts with for these types.
            this.dAll[SubCategory.eSubCategoryType.Length] =
                config_vList.LengthKeyPadType == 1 ?
                dLength_1Char : dLength_3Char;

            this.dAll[SubCategory.eSubCategoryType.RunLength] =
                config_vList.LengthKeyPadType == 1 ?
                dLength_1Char : dLength_3Char;

            this.dAll[SubCategory.eSubCategoryType.CenterLength] =
              config_vList.LengthKeyPadType == 1 ?
              dLength_1Char : dLength_3Char;
        }

        /// <summary>
        /// Builds the two weld fit-position layouts from components_fitpos, keyed by the keypad
        /// column. WeldFitPosition leaves out position keys 5 to 8, and WeldFitPositionAll keeps
        /// every row; in both, the KeyPad key and gid are the position key and desc is the long
        /// description. Afterwards dPad points at the WeldFitPositionAll table.
        /// </summary>
        public void buildFitPositions()
        {
            try
            {
                // This local dt is separate from the dt property. The IIF in both columns tests
                // user_ldesc: a non-empty user_ldesc selects user_sdesc and user_ldesc, otherwise
                // sdesc and ldesc are used.
                var dt = SqlUtils.read($@"Select 
                key,keypad,IIF(user_ldesc is null or user_ldesc='', sdesc,user_sdesc) as sdesc,IIF(user_ldesc
                is null or user_ldesc='', ldesc,user_ldesc) as ldesc  
                from components_fitpos");
            List<SubCategory.eSubCategoryType> cTypes = new List<SubCategory.eSubCategoryType>() {
                  SubCategory.eSubCategoryType.WeldFitPosition, SubCategory.eSubCategoryType.WeldFitPositionAll };
                foreach (SubCategory.eSubCategoryType cType in cTypes)
                {
                    dPad = this.dAll[cType];
                    dPad.Clear();
                    Dictionary<string, string> temp = new Dictionary<string, string>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        string key = (string)dr["key"];
                        string keypad = (string)dr["keypad"];
                        string desc = (string)dr["ldesc"];
                        // Keys are compared as text, so positions 5 to 8 are filtered only when
                        // stored exactly as those digits.
                        if (
                             (cType == SubCategory.eSubCategoryType.WeldFitPosition) &&
                                (key == "5" || key == "6" || key == "7" || key == "8")
                           )
                            continue;
                        // Two rows with the same keypad value overwrite each other, and the last
                        // one read is kept.
                        dPad[keypad] = new KeyPad(key, cType, desc, key);
                        temp[keypad] = desc;

                    }
                    dPad["dropdown"] = new KeyPad("dropdown", cType, "", "", "", "", 0, 0, 0, 0, temp);
                }
            }
            catch (Exception ex)
            {
                fatal(eApp.vList, "buildFitPositions ex:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Replaces the cached table with a new empty one instead of clearing it, so a shared
        /// static table stays intact and any holder of the old dictionary, such as dPad, keeps its
        /// old entries.
        /// </summary>
        internal void keypadReset(SubCategory.eSubCategoryType eCat)
        {
            this.dAll[eCat] = new Dictionary<string, KeyPad>();
        }

        /// <summary>
        /// Raises componentKeyPadChangedEvent with the given action and the UnKnown type.
        /// </summary>
        public void sendEvent(string action)
        { 
            componentKeyPadChangedEvent?.Invoke(action,SubCategory.eSubCategoryType.UnKnown);
        }

        /// <summary>
        /// Looks the key up in dAll under CurrentType, not in dPad, and throws KeyNotFoundException
        /// for a key that layout lacks; the two can differ after buildFitPositions or an unknown
        /// type.
        /// </summary>
        internal string getGid(string numPadGid)
        {
            return this.dAll[CurrentType][numPadGid].gid;
        }
        /// <summary>
        /// Same lookup as getGid, returning the caption instead of the gid.
        /// </summary>
        internal string getDesc(string numPadGid)
        {
            return this.dAll[CurrentType][numPadGid].desc;
        }

        /// <summary>
        /// One keypad key: desc is the caption, and gid is the value the key stands for, which may
        /// be a component gid, an action name or literal text. d1 to d4 carry size values for
        /// fitting sizes, and dropDown is set only on a layout's "dropdown" entry.
        /// </summary>
        public class KeyPad
        {
            public SubCategory.eSubCategoryType scType { get; set; }
            public string desc { get; set; }
            public string gid { get; set; }

            public string group { get; set; }
            public string key { get; set; }
            public string img { get; set; }
            public Int64 d1 { get; set; }
            public Int64 d2 { get; set; }
            public Int64 d3 { get; set; }
            public Int64 d4 { get; set; }

            public Dictionary<string, string> dropDown;
            /// <summary>
            /// Sets only gid; desc, key and the other reference fields stay null, the sizes stay
            /// zero, and scType keeps the enum's default value.
            /// </summary>
            public KeyPad(string gid)
            {
                this.gid = gid;
            }
            /// <summary>
            /// group and img default to empty strings, the four sizes to 0, and dropDown to null.
            /// </summary>
            public KeyPad(string key, SubCategory.eSubCategoryType scType,
                            string desc, string gid, string group ="", string img ="",
                            Int64 d1 = 0, Int64 d2 = 0, Int64 d3 = 0, Int64 d4 = 0,
                            Dictionary<string, string> dropDown =null)
            {
                this.desc = desc;
                this.gid = gid;
                this.group = group;
                this.key = key;
                this.img = img;
                this.d1 = d1;
                this.d2 = d2;
                this.d3 = d3;
                this.d4 = d4;
                this.scType = scType;
                this.dropDown = dropDown;


            }


        }





    }
}
