/*
 * Validates and serializes a barcode-type custom field value. The indexer returns an error text
 * only for the "Value" column, and only when a required field is empty outside a filter. Error
 * reuses that check, and StringValue renders the value as a quoted, escaped string.
 */
using System;
using DesktopCoreLib;
using DesktopCoreLib.Models.TaskModels;
using CerebellumRestLib.Models.JSON.Entities.V2;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Models.TaskModels.CustomFields;
public class BarcodeCustomFileldValueM : CustomFieldValueM
{
    public BarcodeCustomFileldValueM(CustomFieldM customField)
     : base(customField)
    {
    }

    public override string this[string columnName]
    {
        get
        {
            if (!IsVisible)
                return null;

            string result = String.Empty;
            // Any other column name falls through and gets an empty string. Hidden fields have
            // already returned null above.
            if (columnName == "Value")
            {
                string val = Value != null ? Value.ToString() : "";
                if (CustomField.IsRequired)
                {
                    if (String.IsNullOrEmpty(val))
                    {
                        if (!InFilter)
                        {
                            result += LocalizationService.Current["ConstraintFieldNotEmpty"] + Environment.NewLine;
                        }
                        else
                            return null;
                    }
                }
                else if (string.IsNullOrEmpty(val))
                {
                    return null;
                }
            }

            return result;
        }
    }


    public override string Error
    {
        get
        {
            string result = this["Value"];

            return result;
        }
    }

    /// <summary>
    /// Backslashes become forward slashes, quotes are escaped, and only the platform's
    /// Environment.NewLine sequence becomes &lt;br&gt;. For example, a"b gives "a\"b", and a null
    /// Value gives just two quote marks.
    /// </summary>
    public override string StringValue => "\"" + Value?.ToString().Replace('\\', '/').Replace("\"", "\\\"").Replace(Environment.NewLine, "<br>") + "\"";
}
