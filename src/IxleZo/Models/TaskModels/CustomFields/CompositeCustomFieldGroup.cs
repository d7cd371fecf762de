/*
 * Holds one group of subfield values under a Guid string; the constructor starts the list empty.
 */
using System.Collections.Generic;

namespace IxleZo.Models.TaskModels.CustomFields;

internal class CompositeCustomFieldGroup
{
    public CompositeCustomFieldGroup()
    {
        SubfieldsValues = new List<CustomFieldValueM>();
    }

    public string Guid { get;set; }

    public List<CustomFieldValueM> SubfieldsValues { get; set; }
}
