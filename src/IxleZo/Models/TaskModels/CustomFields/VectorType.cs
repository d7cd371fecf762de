/*
 * Names the vector geometry kinds: multipoint, line string, polygon and multi-line string.
 */
using CerebellumRestLib.Models.JSON.Entities.CustomFields;

namespace IxleZo.Models.TaskModels.CustomFields
{
    public enum VectorType { MultiPoint, LineString, Polygon, MultiLineString };
}
