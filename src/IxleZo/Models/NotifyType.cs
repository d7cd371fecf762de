/*
 * Names three notification kinds; with no access modifier the enum is internal to its assembly.
 */
namespace IxleZo.Models
{
    enum NotifyType
    {
        Comment,
        Update,
        Insert
    }
}
