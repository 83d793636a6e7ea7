/*
 * Plain record of one fitting by family, type, element id, part type id and flex length, filled
 * only through its constructor.
 */
namespace RevitTraceInterface {
    public class fitting {
        public string family_name;
        public string type_name;
        public long elementId;
        public int revit_part_type_id;
        public double flex_length;

        /// <summary>
        /// The flex_pipe_length argument is stored in the flex_length field.
        /// </summary>
        public fitting(string family_name, string type_name, long elementId, int revit_part_type_id, double flex_pipe_length) {
            this.family_name = family_name;
            this.type_name = type_name;
            this.elementId = elementId;
            this.revit_part_type_id = revit_part_type_id;
            this.flex_length = flex_pipe_length;
        }
    }
}
