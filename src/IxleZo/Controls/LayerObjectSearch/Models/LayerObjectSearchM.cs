/*
 * Holds one found map object for display: its key, label, owning layer, optional coordinates and
 * titles.
 */
namespace IxleZo.Controls.LayerObjectSearch.Models;

public class LayerObjectSearchM
{
    public int Id { get; set; }
    public string? Label { get; set; }
    public int? LayerId { get; set; }
    public string? LayerName { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public string? Title { get; set; }
    public string? SubTitle { get; set; }
}
