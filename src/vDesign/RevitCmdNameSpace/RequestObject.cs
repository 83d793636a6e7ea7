/*
 * Holds one request as a RequestId plus whichever payload that request needs: Revit context,
 * family, type and part names, numeric slots, armover or cuts-and-couplings options, two untyped
 * objects, or a window with a string array. Every constructor sets requestId, and each fills only
 * its own subset of the other fields. Fields a constructor does not touch stay null, except i0, d0
 * and d1, which keep their initial value of 1.
 */
using static ZaldeTia.UtilitiesLibrary.armovers.ArmoverUtilities;
using static ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings;

namespace RevitCmdNameSpace
{
    public class RequestObject
    {
        /// <summary>
        /// This is the only field every overload assigns, so it is the one value a reader can
        /// always rely on.
        /// </summary>
        public RequestId requestId { get; set; }
        public RevitInfo revitThings { get; set; }
        public string rfaName { get; set; }
        public string familyName { get; set; }
        public string typeName { get; set; }
        public string partNumber { get; set; }
        public string product { get; set; }
        public string desc { get; set; }
        public string gid { get; set; }

        public ArmoverOptions arm_opt;
        public CutsNCouplingsOptions cutsncouplings_opt;

        /// <summary>
        /// These initial values survive any constructor that does not assign them. For example, a
        /// request built from only an id and a RevitInfo has i0 = 1, d0 = 1.0 and d1 = 1.0.
        /// </summary>
        public int i0 { get; set; } = 1;
        public double d0 { get; set; } = 1.0;
        public double d1 { get; set; } = 1.0;
        public object obj0;
        public object obj1;

        public System.Windows.Window window;
        public string[] str;


        /// <summary>
        /// A call with exactly these two arguments binds here rather than to the all-optional
        /// overloads. C# prefers the candidate that needs no default values filled in.
        /// </summary>
        public RequestObject(RequestId requestId, RevitInfo revitThings)
        {
            this.requestId = requestId;
            this.revitThings = revitThings;
        }

        /// <summary>
        /// The diameter lands in d0, the same slot the int/double overload writes.
        /// </summary>
        public RequestObject(RequestId requestId = RequestId.None, RevitInfo revitThings = null, double diam = 1.0)
        {
            this.requestId = requestId;
            this.revitThings = revitThings;
            d0 = diam;
        }
        
        /// <summary>
        /// revitThings stays null with this overload.
        /// </summary>
        public RequestObject(RequestId requestId, string desc, string gid, string familyName, string typeName)
        {
            this.requestId = requestId;
            this.familyName = familyName;
            this.typeName = typeName;
            this.desc = desc;
            this.gid = gid;
        }

        /// <summary>
        /// With three arguments and a string third, this overload beats the rfaName and typeName
        /// ones, because it needs no defaults filled in. To reach rfaName, pass it as a named
        /// argument or add a fourth string argument.
        /// </summary>
        public RequestObject(RequestId requestId = RequestId.None, RevitInfo revitThings = null,
            string partNumber = null)
        {
            this.requestId = requestId;
            this.revitThings = revitThings;
            this.partNumber = partNumber;
        }

        public RequestObject(RequestId requestId = RequestId.None, RevitInfo revitThings = null, string rfaName = null,
            string typeName = null, string partNumber = null, string product = null)
        {
            this.requestId = requestId;
            this.revitThings = revitThings;
            this.rfaName = rfaName;
            this.typeName = typeName;
            this.partNumber = partNumber;
            this.product = product;
        }

        /// <summary>
        /// A whole-number third argument binds here, setting i0, rather than the diameter overload,
        /// because int to int is a better conversion than int to double.
        /// </summary>
        public RequestObject(RequestId requestId = RequestId.None, RevitInfo revitThings = null, int i0 = 1,
            double d0 = 1)
        {
            this.requestId = requestId;
            this.revitThings = revitThings;
            this.i0 = i0;
            this.d0 = d0;
        }

        public RequestObject(RequestId requestId, RevitInfo revitThings, string typeName, double d0 = 1, double d1 = 1)
        {
            this.requestId = requestId;
            this.revitThings = revitThings;
            this.typeName = typeName;
            this.d0 = d0;
            this.d1 = d1;
        }

        public RequestObject(RequestId requestId, RevitInfo revitThings, ArmoverOptions arm_opt)
        {
            this.requestId = requestId;
            this.revitThings = revitThings;
            this.arm_opt = arm_opt;
        }

        public RequestObject(RequestId requestId, RevitInfo revitThings, CutsNCouplingsOptions options)
        {
            this.requestId = requestId;
            this.revitThings = revitThings;
            this.cutsncouplings_opt = options;
        }

        public RequestObject(RequestId requestId = RequestId.None, RevitInfo revitThings = null,
            object obj0 = null)
        {
            this.requestId = requestId;
            this.revitThings = revitThings;
            this.obj0 = obj0;
            this.obj1 = null;
        }

        public RequestObject(RequestId requestId, RevitInfo revitThings, object obj0, object obj1)
        {
            this.requestId = requestId;
            this.revitThings = revitThings;
            this.obj0 = obj0;
            this.obj1 = obj1;
        }


        /// <summary>
        /// revitThings stays null, so only the window and strings carry data.
        /// </summary>
        public RequestObject(RequestId requestId, System.Windows.Window window, string[] str)
        {
            this.requestId = requestId;
            this.window = window;
            this.str = str;
        }
    }
}
