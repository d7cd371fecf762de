/*
 * Gives custom field label types a common read-only SysName.
 */
namespace IxleZo.Models.TaskModels.CustomFields;

internal interface ICustomFieldLabel
{
     string SysName { get; } 
}
