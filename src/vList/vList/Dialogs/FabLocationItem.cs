/*
 * Holds a location's id, display name and email; shown by its name.
 */
namespace vList.Dialogs
{
    public class FabLocationItem
    {
        public string Gid { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
