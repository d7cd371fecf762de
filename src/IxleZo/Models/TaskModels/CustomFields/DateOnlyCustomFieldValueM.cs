/*
 * Validates and converts a custom field that holds a date only, stored as yyyy-MM-dd text.
 * Validation uses the date-and-time field's rules: checks run only while the field is visible, an
 * empty value is an error only when required and outside a filter, and non-empty text must parse
 * as a date. ConvertValue turns stored text into a DateTime. StringValue and CustomEntry write the
 * date part back in invariant yyyy-MM-dd form.
 */
using CerebellumRestLib.Models.JSON.Entities.V2;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.LocalizationService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace IxleZo.Models.TaskModels.CustomFields;

public class DateOnlyCustomFieldValueM : CustomFieldValueM
{
    public DateOnlyCustomFieldValueM(CustomFieldM customField) : base(customField)
    {
    }

    public override string this[string columnName]
    {
        get
        {
            if (!IsVisible)
                return null;

            var error = "";
            if (columnName == "Value")
            {
                var dt = Value?.ToString() ?? "";
                if (CustomField.IsRequired)
                {
                    if (string.IsNullOrEmpty(dt))
                    {
                        // Outside a filter, an empty required value also fails the date parse
                        // below, so both messages are returned.
                        if (!InFilter)
                            error += LocalizationService.Current["ConstraintFieldNotEmpty"] + Environment.NewLine;
                        else
                            return null;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(dt))
                        return null;
                }

                try
                {
                    // Value may be the DateTime from ConvertValue; its ToString in the current
                    // culture is the text that TryParse reads back here.
                    if (!DateTime.TryParse(dt, out _))
                        error += LocalizationService.Current.Localize("ConstraintDatetime", CustomField.NameRus) + Environment.NewLine;

                }
                catch (Exception e)
                {
                    error += LocalizationService.Current.Localize("ConstraintError", CustomField.NameRus, e.Message) + Environment.NewLine;
                }
            }

            return error;
        }
    }

    public override string Error
    {
        get => this["Value"];
    }

    /// <summary>
    /// Only exact yyyy-MM-dd text gives a DateTime. Empty, whitespace or any other format gives an
    /// empty string rather than null; text with a time part, for example, fails the exact match.
    /// </summary>
    public override object ConvertValue(object value)
    {
        try
        {
            if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
                return "";

            if (DateTime.TryParseExact(value.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                return dt;

            return "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Wrapped in quotes, unlike the bare Unix number of the date-and-time field. The time of day
    /// is dropped.
    /// </summary>
    public override string StringValue => Value != null && !string.IsNullOrEmpty(Value.ToString())
                                              ? "\"" + Convert.ToDateTime(Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\""
                                              : null;

    public override KeyValuePair<string, CustomFieldValue> CustomEntry
    {
        // An empty value gives a null CustomFieldValue. Otherwise only the date is sent, in
        // invariant form, so any time part is lost.
        get => new(CustomField.NameTranslit,
                   Value == null || string.IsNullOrEmpty(Value.ToString())
                       ? null
                       : new CustomFieldValue(CustomField.Id, Convert.ToDateTime(Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
    }
}
