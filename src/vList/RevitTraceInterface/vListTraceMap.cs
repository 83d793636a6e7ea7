/*
 * Holds the data gathered by tracing Revit piping and turns it into mapping and hanger rows in the
 * local database. Traced lines sit in the shared static Interface.paths, and each line holds pipe
 * pieces that carry their outlets, fittings, hangers and objects. traceMap.process first runs
 * createMappings over every line, which registers pipe family names and resolves each distinct
 * hanger family and type to a kit gid, opening wizard pages when the database has no match or
 * several; a cancel stops the pass. traceSql then writes one HangerLines row per hanger element,
 * inserting new rows or updating existing ones.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using BelsaVia;
using static BelsaVia.Fittings;
using static BelsaVia.FabFittings;
using vListData;
using vListWizard;

namespace RevitTraceInterface
{
	public class ElementDetails
	{
		public ElementDetails ( string familyName, string typeName, string partNumber )
		{
			this.familyName = familyName;
			this.typeName   = typeName;
			this.partNumber = partNumber;
		}

		public string  familyName   { get; set; }
		public string  typeName     { get; set; }
		public string  partNumber	{ get; set; }
	}

	/// <summary>
	/// Shared process-wide state: paths is keyed by a long and is read by createMappings and
	/// process, so it must be filled before they run. Nothing here clears it.
	/// </summary>
	public static class Interface
	{
		public static Dictionary<long, InterfacePaths> paths = new Dictionary<long, InterfacePaths> ();
		public static InterfacePaths CurrentPipeLine { get; set; } = null;
	}

	public class InterfacePaths
	{
		public int LineNumber;
		public ePipeProcessingState State;

		public bool            HasFlanges = false;
		public bool            HasOutlets = false;
		[Newtonsoft.Json.JsonIgnore]
		public bool            isThreadLine
		{
			// LineType "T" marks a threaded line, and every other value, including empty, makes
			// isWeldLine true, so the two flags are always opposite. Both are derived and kept out
			// of JSON.
			get { return LineType == "T"; } 
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool            isWeldLine
		{
			get { return LineType != "T"; }
		}

		public string          LineType       = "T";
		public string          LineName       = "";
		public List<long>      AllElements    = new List<long> ();
		public Dictionary<long, ElementDetails>  maybeExtraElements = new Dictionary<long, ElementDetails>();
		public List<InterfacePipeLine> Pieces = new List<InterfacePipeLine>();
		public List<InterfaceFittings> StartElements = new List<InterfaceFittings>();
		public List<InterfaceFittings> ExtraElements = new List<InterfaceFittings>();

		public Dictionary<string,PipeDetails>       PipeMap = new Dictionary<string, PipeDetails>();

		public InterfacePaths(int lineNUmber)
		{
			LineNumber = lineNUmber;
			Pieces     = new List<InterfacePipeLine>();
		}
	}

	public class PipeDetails
	{
		public long ElementId { get; set; }
		public string FamilyName { get; set; } = "";
		public string ComponentGid { get; set; } = "";

		public PipeDetails ( long elementId, string familyName )
		{
			ElementId = elementId;
			FamilyName = familyName;
			ComponentGid = "";
		}
	}

	public class InterfacePipeLine
	{
		public long ElementId;      // revit pipe
		public string ComponentGid { get; internal set; }
		public string ComponentName { get; internal set; }
		public string LengthStr = "";
		// revit information
		public string FamilyName = "";
		public string TypeName = "";
		public double RevitLength;
		public double Length;
		public string DiameterStr = "";
		public double Diameter;
		public SystemComponent Component = SystemComponent.PIPE; // for pipe

		public InterfaceFittings         FirstFitting = null;
		public List<InterfaceOutlets>    outlets      = null;
		public List<InterfaceFittings>   fittings     = null;
		public List<InterfaceHangers>    hangers      = null;
		public List<InterfacePipeObjects> pipeObjects = null;

		public InterfacePipeLine ( long elementId, double revitLength, double length, string familyName, string diameterStr, double diameter, string lengthStr)
		{
			ElementId = elementId;
			Length = length;
			RevitLength = revitLength;
			FamilyName = familyName;
			DiameterStr = diameterStr;
			Diameter = diameter;
			LengthStr = lengthStr;
			outlets = new List<InterfaceOutlets>();
			pipeObjects = new List<InterfacePipeObjects>();
			fittings = new List<InterfaceFittings>();
			hangers = new List<InterfaceHangers>();
		}
	}

	public class InterfaceOutlets
	{
		public long ElementId;	// can be -1 for no insulation
		public long PipeElementId;
		public string ComponentGid { get; internal set; }
		public eOutletTypes OutletType { get; internal set; }
		public string FamilyName = "";
		public string TypeName = "";
		public SystemComponent Component = SystemComponent.INSULATION;
		public double Diameter;
        public double RevitDistance;          // for locating
        public double CenterLength;
        public double RunLength;             // how much of the system it is replacing
		public string RevitDistanceStr = "";
		public string RunLengthStr = "";
		public string FittingPos = "0";


		public InterfaceOutlets(long elementId, long pipeElementId, string familyName, double diameter, double revitDistance, double centerLength, double runLength, string fittingPos, string lengthStr, string revitDistanceStr, eOutletTypes outletType )
		{
			ElementId = elementId;
			PipeElementId = pipeElementId;
			FamilyName = familyName;
			Diameter = diameter;
            RevitDistance = revitDistance;
            CenterLength = centerLength;
            RunLength = runLength;
            FittingPos = fittingPos;
            RunLengthStr = lengthStr;
			OutletType = outletType;
			RevitDistanceStr = revitDistanceStr;
		}
	}

	public class InterfaceHangers
	{
		public long PipeID;
		public long HangerID;
		public double PipeDiameter;
		public double RodLength;
		public string FamilyName = "";
		public string TypeName = "";
		public bool TightToPipe = false;
		public double TrapezeRodLength1;
		public double TrapezeRodLength2;
		public double TrapezeLength;

		public InterfaceHangers ( long pipeID, long hangerID, double pipeDiameter, double rodLength, string familyName, string typeName, bool tightToPipe, double trapezeRodLength1, double trapezeRodLength2, double trapezeLength )
		{
			PipeID = pipeID;
			HangerID = hangerID;
			PipeDiameter = pipeDiameter;
			RodLength = rodLength;
			FamilyName = familyName;
			TypeName = typeName;
			TightToPipe = tightToPipe;
			TrapezeRodLength1 = trapezeRodLength1;
			TrapezeRodLength2 = trapezeRodLength2;
			TrapezeLength = trapezeLength;
		}
	}

	public class InterfacePipeObjects
	{
		public long index;
		public long element_id;

		public InterfacePipeObjects(long index, long element_id)
		{
			this.index = index;
			this.element_id = element_id;
		}
	}

	public class InterfaceFittings
	{
		public long ElementId;
        public string FamilyName = "";
        public string TypeName = "";
        public string ComponentGid { get; internal set; }
        public string PartNumber { get; set; }
		public bool HasGroovedFittings { get; internal set; }
		public bool HasThreadFittings { get; internal set; }
		public bool HasFlangeFittings { get; internal set; }
		public eFittings Component = eFittings.UNKNOWN;
		public FittingData Info = null;
		public double FlexLength = 0.0;

        public InterfaceFittings ( long elementId, string familyName, string typeName, FittingData info, eFittings component, double flexLength, string partNumber )
		{
			ElementId = elementId;
			FamilyName = familyName;
			TypeName = typeName;
			Info = info;
			Component = component;
            FlexLength = flexLength;
            PartNumber = partNumber;


			// Names are matched as case-insensitive substrings, and a null name gives a null
			// comparison, which counts as false. For example, TypeName "Grooved Tee" sets
			// HasGroovedFittings, so the threaded test below is skipped and HasThreadFittings
			// stays false.
			HasGroovedFittings = FamilyName?.IndexOf("GROO", StringComparison.OrdinalIgnoreCase) >= 0
							 || FamilyName?.IndexOf("GRV", StringComparison.OrdinalIgnoreCase) >= 0
							 || TypeName?.IndexOf("GROO", StringComparison.OrdinalIgnoreCase) >= 0
							 || TypeName?.IndexOf("GRV", StringComparison.OrdinalIgnoreCase) >= 0
							 || TypeName?.IndexOf("GOL", StringComparison.OrdinalIgnoreCase) >= 0;
			// Threaded is only tested when the fitting is not grooved, so a name containing both
			// GRV and TRD counts as grooved only. A BUSHING component counts as threaded whatever
			// its names are.
			if ( !HasGroovedFittings )
				HasThreadFittings = FamilyName?.IndexOf("Thre", StringComparison.OrdinalIgnoreCase) >= 0
							 || FamilyName?.IndexOf("TRD", StringComparison.OrdinalIgnoreCase) >= 0
							 || TypeName?.IndexOf("Thre", StringComparison.OrdinalIgnoreCase) >= 0
							 || TypeName?.IndexOf("TRD", StringComparison.OrdinalIgnoreCase) >= 0
							 || TypeName?.IndexOf("POL", StringComparison.OrdinalIgnoreCase) >= 0
							 || TypeName?.IndexOf("Instaseal", StringComparison.OrdinalIgnoreCase) >= 0
							 || TypeName?.IndexOf("Instaseal", StringComparison.OrdinalIgnoreCase) >= 0
							 || component == eFittings.BUSHING;
			// Flange detection is independent of the two checks above, so a fitting can be both
			// grooved and flanged.
			HasFlangeFittings = FamilyName?.IndexOf("Flange", StringComparison.OrdinalIgnoreCase) >= 0
							 || FamilyName?.IndexOf("Flg", StringComparison.OrdinalIgnoreCase) >= 0
							 || TypeName?.IndexOf("Flange", StringComparison.OrdinalIgnoreCase) >= 0
							 || TypeName?.IndexOf("Flg", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Gathers only the diameters present in Info, in a fixed order: D1 to D4. Throws if Info is null.
		/// </summary>
		public List<double> Dimensions
		{
			get
			{
				List<double> dimensions = new List<double> ();
				List<DiameterData> diameterData = new List<DiameterData>();
				diameterData.Add(DiameterData.D1);
				diameterData.Add(DiameterData.D2);
				diameterData.Add(DiameterData.D3);
				diameterData.Add(DiameterData.D4);
				foreach (DiameterData dd in diameterData)
				{
					// Missing keys are skipped, not filled: an Info holding only D1 and D3 gives a
					// two-element list with D1 first.
					if (Info.Diameters.ContainsKey(dd))
					{
						dimensions.Add(Info.Diameters[dd]);
					}
				}
				return dimensions;
			}
		}
	}

	static class traceMap
	{
		public static void process()
		{
			// A non-zero result means a hanger mapping was cancelled, so neither wizard page is
			// shown.
			if (createMappings( out int pipesInsertedInToMappings) != 0) return;

			// The mappings page is shown only when createMappings added at least one pipe family,
			// and that count is passed to the page. When both pages are shown, it comes before the
			// create-line page.
			if ( pipesInsertedInToMappings > 0 )
			{
				vWizard.goToPage (vWizard.eWizardPage.p07_Mappings, true, pipesInsertedInToMappings );
			}

			if (Interface.paths.Count != 0)
			{
				vWizard.goToPage (vWizard.eWizardPage.p50_CreateLine, false, null );
			}
		}

		/// <summary>
		/// Walks every piece of every traced line. Each pipe family name not yet seen in this pass
		/// goes to table.map.addPipe, and the method counts those calls that return true. It then
		/// resolves each distinct hanger family and type to a kit gid. Returns 0 when done and 1 on
		/// cancel; on cancel, the out count holds only what was added before the stop.
		/// </summary>
		public static int createMappings(out int pipesInsertedInToMappings)
		{
			pipesInsertedInToMappings = 0;
			int numHangers = 0;
			HashSet<string> tmpHash = new HashSet<string>();
			// Map.typeNames is reset on each call, so every family is checked again in a new pass
			// even if an earlier pass saw it.
			Map.typeNames = new HashSet<string>();
            foreach (long i in Interface.paths.Keys)
            {
                foreach (InterfacePipeLine p in Interface.paths[i].Pieces)
                {
                    if ( !Map.typeNames.Contains(p.FamilyName) )
					{
						Map.typeNames.Add(p.FamilyName);
						if ( table.map.addPipe(p.FamilyName) )
						{
							pipesInsertedInToMappings++;
						}
					}

					if(p.hangers.Count > 0)
					{
						foreach ( InterfaceHangers h in p.hangers )
						{
							// The separator keeps the pair unambiguous: family "AB" with type "C"
							// and family "A" with type "BC" give different keys.
							string familyTypeKey = h.FamilyName + "\u0001" + h.TypeName;
							if (!tmpHash.Contains(familyTypeKey))
							{
                                // The first hanger family whose mapping is cancelled stops the
                                // whole pass. Hangers are deduplicated by family and type name
                                // together, so each distinct type is looked up once.
                                if (setGidKitFromRevitFamilyType(h.FamilyName, h.TypeName) == "") return 1;
                                tmpHash.Add(familyTypeKey);
                                numHangers++;
                            }
                        }
                    }
                }
            }
			return 0;
		}

		/// <summary>
		/// Resolves a hanger family and type to a kit gid according to how many mapping rows match.
		/// With no rows, it opens the no-family wizard page and stores the selected gid in both
		/// table.map and table.mappings. With exactly one row, it records that gid in
		/// table.mappings only. With several rows, it opens the many-family page. An empty string
		/// means the user cancelled.
		/// </summary>
		static string setGidKitFromRevitFamilyType ( string familyName, string typeName )
		{
			// Single quotes are doubled so a name containing an apostrophe stays inside its SQL
			// literal. A null name becomes an empty literal through string concatenation.
			System.Data.DataTable dt = SqlUtils.read ( "select component_gid,s.name as sname, c.name as cname from " + table.map.TableName + " join components c on c.gid=component_gid " +
				" join subcategory s on s.gid=c.subcategory_gid " +
				" where family_name='" + familyName?.Replace ( "'", "''" ) + "' and type_name='" + typeName?.Replace ( "'", "''" ) + "'; " );
			if ( dt.Rows.Count == 0 )
			{
				vWizard.goToPage ( vWizard.eWizardPage.p40_HangerNoFamily, true, new FamilyType( familyName, typeName, null ) );
				string selectedHangerGid = Page40_NoHangerFamily.selectedHangerKitGid;
				if ( Page40_NoHangerFamily.isCanceled ) return "";
				table.map.insert ( selectedHangerGid, familyName, typeName );
				table.mappings.insert ( selectedHangerGid, familyName, typeName );
				return selectedHangerGid;
			}

			if ( dt.Rows.Count == 1 )
			{
				string gidKit = (string)dt.Rows[ 0 ][ 0 ];
				table.mappings.insert ( gidKit, familyName, typeName );
				return gidKit;
			}
			// Reached only with two or more rows. The whole table is handed to the page, and the
			// gid selected there is recorded in table.mappings unless the page was cancelled.
			vWizard.goToPage ( vWizard.eWizardPage.p40_HangerManyFamily, true, new FamilyType ( familyName, typeName, dt ) );
			if ( !Page40_ManyHangerFamily.isCanceled )
			{
				string hGid = Page40_ManyHangerFamily.selectedHangerKitGid;
				table.mappings.insert ( hGid, familyName, typeName );
				return hGid;
			}
			return "";
		}

	}

	class traceSql
	{
		/// <summary>
		/// Processes hangers in order and returns the result of the last one, which
		/// insertFromRevitSql always leaves empty. An empty list also returns empty.
		/// </summary>
		public static string createHangersFromTrace (List<InterfaceHangers> hangers, string pieceName)
		{
			string retVal = "";
			foreach (var h in hangers)
			{
				retVal = insertFromRevitSql(h, pieceName);
			}
			return retVal;
		}

		internal static string insertFromRevitSql(InterfaceHangers h, string name)
		{
			// A HangerLines row is matched by the Revit element id, so tracing the same hanger
			// again updates its row instead of adding a second one.
			Object result2 = SqlUtils.executeScalar( "select gid from HangerLines where element_id='" + h.HangerID.ToString() + "';", true );  // from traceSql.cs createHangersFromTrace
			string safeName = name?.Replace ( "'", "''" );
			if ( result2 == null )
			{
				// A new hanger gets a fresh gid for its line row, the kit gid from its family and
				// type mapping, its parts, and an entry for its id in Hangers.AllHangers.
				string gidLine = System.Guid.NewGuid().ToString();
				string hGid = table.map.getGidKitFromRevitFamilyType ( h.FamilyName, h.TypeName );
				SqlUtils.executeNonQuery( "Replace into HangerLines (gid, line_name, hanger_kit_gid,element_id)" +
				  "values ('" + gidLine + "','" + safeName + "','" + hGid + "','" + h.HangerID.ToString() + "');" );
				table.hangers.insertParts( gidLine, hGid, h.RodLength, h.PipeDiameter * 12.0d, h.TightToPipe, true, h.TrapezeRodLength1, h.TrapezeRodLength2, h.TrapezeLength );
				Hangers.AllHangers.Add( h.HangerID );
			}
			else
			{
				// An existing row keeps its gid and kit. Only the line name changes, along with
				// the lengths and diameter passed to setHangerLength, where the diameter is scaled
				// by 12 as in the insert path.
				string query = "update HangerLines set line_name='" + safeName + "' where gid='" + (string)result2 + "';";
				table.hangers.setHangerLength ( result2.ToString(), h.RodLength, h.PipeDiameter * 12.0d, h.TightToPipe, true, h.TrapezeRodLength1, h.TrapezeRodLength2, h.TrapezeLength );
				SqlUtils.executeNonQuery( query );
			}
			return "";
		}
	}
}
