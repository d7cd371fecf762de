namespace DesktopCoreLib.Services.LayersDataServices.Models
{
    /// <summary>
    /// One choice of a list or reference field: the referenced value and its display name.
    /// </summary>
    public class ListItemValueM
    {
        public int? Id { get; set; }

        public string Title { get; set; }

        public override string ToString() => Title;
    }
}
