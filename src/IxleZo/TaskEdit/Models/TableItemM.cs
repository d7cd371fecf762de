using ActiveMapLayersRestAPI.Models.Rest;

namespace IxleZo.TaskEdit.Models
{
    /// <summary>
    /// One row of a related table: the layer object it stands for, with its title and subtitle.
    /// </summary>
    public class TableItemM
    {
        public Layer Layer { get; set; }

        public long Id { get; set; }

        public string Title { get; set; }

        public string? SubTitle { get; set; }
    }
}
