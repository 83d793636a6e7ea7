/*
 * Static helper whose only method returns a fixed string.
 */
namespace ControlLib
{
    public static class VikingControl
    {

        public static string blueTurtle () {

            return "blue turtle";
        }        
    }
}
