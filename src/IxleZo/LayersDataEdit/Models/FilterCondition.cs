/*
 * Gives the two ways filter conditions are joined, with AND fixed at 0 and OR at 1.
 */
namespace IxleZo.LayersDataEdit.Models
{
    internal enum FilterCondition
    {
        AND = 0,
        OR = 1
    }
}
