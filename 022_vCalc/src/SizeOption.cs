/*
 * Holds one pipe size choice: a sprinkler count, a size id and a diameter. Setting NumSprinklers
 * refreshes PipeGeneratorOptions' minimum quantities and then redraws.
 */
using vCalc.Managers;

public class SizeOption
{
    private int num_sprinklers;
    public int NumSprinklers
    {
        get
        {
            return num_sprinklers;
        }
        set
        {
            num_sprinklers = value;
            PipeGeneratorOptions.updateMinimumSizeQty();
            PipeGeneratorOptions.pm.draw();
        }
    }

    private long size_id = 4;
    public long SizeId
    {
        get
        {
            return size_id;
        }
        set
        {
            size_id = value;
        }
    }
    public double diameter;
    /// <summary>
    /// Assigns the backing fields directly, so building an option does not trigger the
    /// recalculation and redraw that the NumSprinklers setter runs.
    /// </summary>
    public SizeOption(int numSpk, long sizeId, double diameter) {
        this.num_sprinklers = numSpk;
        this.size_id = sizeId;
        this.diameter = diameter;
    }

}
