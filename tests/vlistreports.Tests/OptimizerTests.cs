using vListReports.optimizer;
using Xunit;

namespace vlistreports.Tests
{
    // The first-fit cut optimizer on hand-made lengths (inches): each piece goes onto the first
    // stock length of its diameter and pipe type with room left, else opens a new one.
    [Collection("database")]
    public class OptimizerTests
    {
        const string Sch10 = "sch10", Sch40 = "sch40";

        static Welded.WRawPipe weld(double length, double diameter = 2, string color = "None") =>
            new Welded.WRawPipe { pipe_length_dbl = length, pipe_diameter_dbl = diameter, pipe_type_gid = Sch10, color_code = color };

        static double[][] welded(bool byColor, params Welded.WRawPipe[] pieces)
        {
            Welded.wRawPipes = pieces.ToList();
            Welded.weldedStockPipes = new List<Welded.WeldedFabStockPipe> { new Welded.WeldedFabStockPipe { pipe_diameter_dbl = 2, pipe_type_gid = Sch10, pipe_length_dbl = 252 } };
            Welded.resetWeldedFabricationList();
            Assert.Equal(0, Welded.optimizeWeldFabPipes(byColor));
            return Welded.weldedFabricationList.Select(stock => stock.fabPipePieces.Select(p => (double)p.pipe_length_dbl).ToArray()).ToArray();
        }

        [Fact]
        public void Welded_pieces_fill_the_first_stock_length_with_room()
        {
            var stock = welded(false, weld(120), weld(144), weld(180), weld(120), weld(144), weld(180));

            Assert.Equal(new[] { new[] { 120.0, 120 }, new[] { 144.0 }, new[] { 180.0 }, new[] { 144.0 }, new[] { 180.0 } }, stock);
            Assert.Equal(12, Welded.weldedFabricationList[0].scrap);
            Assert.Equal(2, Welded.weldedFabricationList[0].cuts);
        }

        [Fact]
        public void By_colour_each_stock_length_keeps_to_the_colour_of_its_first_piece()
        {
            var stock = welded(true, weld(100, color: "Red"), weld(100, color: "Blue"), weld(100, color: "Red"));

            Assert.Equal(new[] { new[] { 100.0, 100 }, new[] { 100.0 } }, stock);
            Assert.Equal("Blue", Welded.weldedFabricationList[1].colorCode);
        }

        [Fact]
        public void A_piece_longer_than_the_stock_gets_a_length_of_its_own_and_one_without_stock_none()
        {
            var stock = welded(false, weld(300), weld(100), weld(50, diameter: 3));

            Assert.Equal(new[] { new[] { 300.0 }, new[] { 100.0 } }, stock);
            Assert.Equal(-48, Welded.weldedFabricationList[0].available_length);
            Assert.Equal(0, Welded.weldedFabricationList[0].scrap);
            Assert.False(Welded.wRawPipes[2].isFabricated);
        }

        [Fact]
        public void Threaded_pieces_are_packed_first_fit_and_nipples_are_left_to_the_nipple_list()
        {
            Threaded.TRawPipe thread(double length) =>
                new Threaded.TRawPipe { pipe_length_dbl = length, pipe_diameter_dbl = 1, pipe_type_gid = Sch40, end_prep = "TT", color_code = "None" };
            Threaded.tRawPipes = new List<Threaded.TRawPipe> { thread(150), thread(120), thread(6), thread(90) };
            Threaded.threadedStockPipes = new List<Threaded.ThreadedFabStockPipe> { new Threaded.ThreadedFabStockPipe { pipe_diameter_dbl = 1, pipe_type_gid = Sch40, pipe_length_dbl = 252 } };
            Threaded.threadedFabricationList = new List<Threaded.ThreadedFabOptimizedStockPipe>();

            Assert.Equal(0, Threaded.optimizeThreadFabPipes(false));

            var stock = Threaded.threadedFabricationList.Select(s => s.fabPipePieces.Select(p => (double)p.pipe_length_dbl).ToArray()).ToArray();
            Assert.Equal(new[] { new[] { 150.0, 90 }, new[] { 120.0 } }, stock);
            Assert.True(Threaded.tRawPipes[2].isFabricated);
        }

        [Fact]
        public void The_robot_code_gives_a_pipe_length_as_zero_padded_feet_inches_and_quarters()
        {
            var pipe = new Barcode_Generator.robot_pipe();
            pipe.set_pipe_length(13);

            string length = new string(pipe.pipe_length_feet) + new string(pipe.pipe_length_inches) + new string(pipe.pipe_length_quarters);
            Assert.Equal("01010", length);
        }

        [Fact]
        public void Each_pipe_keeps_its_own_robot_code_when_the_next_pipe_is_coded()
        {
            Barcode_Generator.robot_pipe coded(double diameter, double length, int outlets)
            {
                var pipe = new Barcode_Generator.robot_pipe();
                pipe.set_pipe_diameter(diameter);
                pipe.set_pipe_type("sch10");
                pipe.set_pipe_length(length);
                pipe.set_number_of_outlets(outlets);
                return pipe;
            }
            var first = coded(2, 180, 3);
            var second = coded(4, 50.5, 12);

            Assert.Equal("3011500003", first.robot_pipe_code);
            Assert.Equal("7010402212", second.robot_pipe_code);
        }

        [Fact]
        public void Rods_take_a_stud_of_the_same_length_share_stock_first_fit_and_split_when_longer_than_stock()
        {
            Atr.AtrHangerRod rod(double length) => new Atr.AtrHangerRod
            {
                hanger_len = length, stock_len = 120, diameter_id = 30, part_number = "R-038", component_type = 3, color_name = "None",
            };
            Atr.atr_job_rods = new List<Atr.AtrHangerRod> { rod(12), rod(100), rod(250), rod(20) };
            Atr.fab_rods = new List<Atr.AtrFabRod>();
            Atr.stud_parts = new List<Atr.AtrStud> { new Atr.AtrStud { diameter_id = 30, length = 12, stud_name = "3/8 x 12 stud" } };
            Atr.atr_job_studs = new List<Atr.AtrStud>();
            projOptimizer.doStuds = true;

            Assert.Equal(0, Atr.optimizeFabRods(false));

            Assert.Equal("3/8 x 12 stud", Assert.Single(Atr.atr_job_studs).stud_name);
            var rods = Atr.fab_rods.Select(r => r.hanger_rod_pieces.Select(p => p.hanger_len).ToArray()).ToArray();
            Assert.Equal(new[] { new[] { 100.0, 20 }, new[] { 120.0 }, new[] { 120.0 }, new[] { 10.0 } }, rods);
        }
    }
}
