/*
 * Handles CO2 flasks: read loads the row for a part number from the flaschenCo2 table through the
 * base class read, while fill limits and the container count check are not supported for this
 * agent and throw when called.
 */
namespace xDesignManagerData;

public class FlaskDataCO2 : FlaskData
{
	public string TableName = "flaschenCo2";
	public override string Ventil => "n/a";

	/// <summary>
	/// Empty override, so calling readDv on a CO2 flask loads nothing and leaves existing data as
	/// it was.
	/// </summary>
	public override void readDv(long containerPartNumber = 0, long containerQty = 0, bool includeAllPressures=false)
	{
	}

	public override int read(long artNrIn)
	{
		return this.read(TableName, artNrIn);
	}

    public override double get_min_fill(double volume)
    {
        throw new InvalidOperationException("invalid agent in flaskDataCO2 get_min_fill");
    }

    public override double get_max_fill(double volume)
    {
        throw new InvalidOperationException("invalid agent in flaskDataCO2 get_max_fill");
    }

    public override int checkForMaxContainers(long containerQty)
    {
		throw new Exception("checkForMaxContainers");
    }
}
