/*
 * Groups the objects found in one layer under that layer's id and name.
 */
using System.Collections.Generic;

namespace IxleZo.Controls.LayerObjectSearch.Models;

public class LayerObjectsGroupM
{
    public string? LayerName { get; set; }
    public int LayerId { get; set; }
    public IEnumerable<LayerObjectSearchM>? Objects { get; set; }
}
