/*
 * Plain data holder for one pipe: type gid, schedule, end prep, part number, and length and
 * diameter each kept as text and as an optional double.
 */
namespace vListReports.optimizer
{
    class Pipe
    {
        public string pipe_type_gid { get; set; }
        public string pipe_schedule { get; set; }
        public string pipe_length_str { get; set; }
        public double? pipe_length_dbl { get; set; }
        public string pipe_diameter_str { get; set; }
        public double? pipe_diameter_dbl { get; set; }
        public string pipe_ep { get; set; }
        public string pipe_part_no { get; set; }
    }
}
