/*
 * Holds one pipe size choice as a sprinkler count, size id and diameter; setting NumSprinklers
 * recomputes the generator's minimum size quantities and redraws.
 */
using Newtonsoft.Json;

public class SizeOption
{
    
    private int num_sprinklers;
    public double diameter;
    public int NumSprinklers
    {
        get => num_sprinklers;
        set
        {
            num_sprinklers = value;
            vCalc.Managers.PipeGeneratorOptions.updateMinimumSizeQty();
            vCalc.Managers.PipeGeneratorOptions.pm.draw();
        }
    }

    private long size_id = 4;

    public long SizeId
    {
        get => size_id;
        set => size_id = value;
    }

    public SizeOption(int numSpk, long sizeId, double diameter)
    {
        // Writes the field directly, so construction skips the recompute and redraw in the setter.
        num_sprinklers = numSpk;
        size_id = sizeId;
        this.diameter = diameter;
    }
}
