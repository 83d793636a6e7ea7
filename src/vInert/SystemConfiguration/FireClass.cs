/*
 * Keeps the current fire class, which is stored as an integer in the shared design table, and
 * supplies display and description texts for each class. Setting CurrentFireClass stores the
 * value, then recomputes the discharge time and copies the default discharge into the plant. It
 * then notifies any subscribers through fireClassEvent. CurrentFireClass_ only converts between
 * the enum and the stored integer and has no side effects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SystemConfiguration
{
    public static class FireClass
    {
        /// <summary>
        /// The stored value is the member's position (A is 0, D is 5), so reordering or inserting
        /// members changes the meaning of existing saved values.
        /// </summary>
        public enum eClass
        {
            A,
            AM,
            B,
            C,
            C480,
            D,
        }

        public static eClass CurrentFireClass_
        {
            get
            {
                // The cast does no range check, so an out-of-range stored integer gives an
                // undefined enum value, and the dClass lookup in CurrentFireClassName would then
                // throw KeyNotFoundException.
                return (eClass)xDesignManagerData.table.velriRix.FireClass;
            }

            set
            {
                xDesignManagerData.table.velriRix.FireClass = (int)value;
            }
        }

        /// <summary>
        /// The class is stored before setDischargeTime runs and before the event fires, so any
        /// handler that reads CurrentFireClass sees the new value.
        /// </summary>
        public static eClass CurrentFireClass
        {
            get
            {
                return CurrentFireClass_;
            }

            set
            {
                CurrentFireClass_ = value;
                xDesignManagerData.table.systemConfig.setDischargeTime();
                xDesignManagerData.table.plant.Ausbringzeit = xDesignManagerData.table.systemConfig.DefaultDischarge;
                // The event is null until a handler has subscribed, so it is raised only
                // when one has.
                fireClassEvent?.Invoke(CurrentFireClass_);
            }
        }

        /// <summary>
        /// The English label from dClass is used as the key for the translation lookup.
        /// </summary>
        public static string CurrentFireClassName
        {
            get
            {
                return ZenbeRel.res.Str(dClass[CurrentFireClass]);
            }
        }

        public delegate void fireClassDelegate(eClass eClass);

        public static event fireClassDelegate fireClassEvent;

        /// <summary>
        /// A new dictionary is built and every text is translated again on each read, so callers
        /// holding an earlier copy do not see later changes.
        /// </summary>
        public static Dictionary<eClass, string> dFireClass
        {
            get
            {
                return new(){
                { eClass.A, ZenbeRel.res.Str("For systems with automatic detection and actuation for ordinary solid combustibles such as paper, wood, cloth and some plastics.")},
                { eClass.AM,ZenbeRel.res.Str("For systems with manual-only actuation for ordinary solid combustibles such as paper, wood, cloth and some plastics.")},
                { eClass.B, ZenbeRel.res.Str("Flammable liquids such as alcohol, ether, oil, gasoline and grease.")},
                { eClass.C, ZenbeRel.res.Str("Electrical equipment, appliances and wiring in which the use or a nonconductive extinguishing agent prevents injury from electrical shock.")},
                { eClass.C480, ZenbeRel.res.Str("Electrical equipment, appliances and wiring in which the use or a nonconductive extinguishing agent prevents injury from electrical shock.  480V definition per FM Property Loss Prevention Data Sheets 4-9 (April 2025) ")},
                { eClass.D, ZenbeRel.res.Str("Fires in combustible metals, such as magnesium, titanium, zirconium, sodium, lithium, and potassium.")},
                };
            }
        }

        /// <summary>
        /// These English labels are also the translation keys read by CurrentFireClassName, so
        /// editing one changes which translation is found.
        /// </summary>
        public static Dictionary<eClass, string> dClass = new()
        {
            {eClass.A, "Class A (automatic detection and actuation)" },
            {eClass.AM, "Class A (manual activation)" },
            {eClass.B, "Class B" },
            {eClass.C, "Class C <= 480 V" },
            {eClass.C480, "Class C >480V" },
            {eClass.D, "Class D" },
        };

        /// <summary>
        /// Same entries as dClass but without class D.
        /// </summary>
        public static Dictionary<eClass, string> dClassNoD = new()
        {
            {eClass.A, "Class A (automatic detection and actuation)" },
            {eClass.AM, "Class A (manual activation)" },
            {eClass.B, "Class B" },
            {eClass.C, "Class C <= 480 V" },
            {eClass.C480, "Class C >480V" },
        };

    }
}
