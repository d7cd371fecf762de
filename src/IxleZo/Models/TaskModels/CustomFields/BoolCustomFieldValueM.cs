/*
 * Boolean custom field value that uses the same required-value check as the barcode field. It
 * renders its value in lower case and turns it into a keyed CustomFieldValue that holds a nullable
 * bool.
 */
using CerebellumRestLib.Models.JSON.Entities.V2;
using DesktopCoreLib;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.LocalizationService;
using System;
using System.Collections.Generic;

namespace IxleZo.Models.TaskModels.CustomFields;
public class BoolCustomFieldValueM : CustomFieldValueM
{
    public BoolCustomFieldValueM(CustomFieldM customField)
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
            if (columnName == "Value")
            {
                string val = Value != null ? Value.ToString() : "";
                // An empty required field gets the localized message plus a newline, except inside
                // a filter, where emptiness is allowed and null is returned.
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

                val = val.Replace("\"", "");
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
    /// Lower-casing turns True into true. A null Value gives null, not a string.
    /// </summary>
    public override string StringValue { get => Value?.ToString().ToLower(); }

    public override KeyValuePair<string, CustomFieldValue?> CustomEntry
    {
        get
        {
            bool? val = null;
            // bool.Parse accepts true or false in any letter case. Any other text throws, and the
            // empty catch absorbs it, so val stays null.
            try
            {
                if (Value != null && !String.IsNullOrWhiteSpace(Value.ToString()))
                    val = bool.Parse(Value.ToString());
                else
                    val = null;
            }
            catch { }

            // The entry is keyed by the field's NameTranslit and carries its Id with the parsed
            // flag. The flag is null when the value was missing or could not be parsed.
            return new KeyValuePair<string, CustomFieldValue?>(
                CustomField.NameTranslit,
                new CustomFieldValue(CustomField.Id, val)
                );
        }
    }
}
