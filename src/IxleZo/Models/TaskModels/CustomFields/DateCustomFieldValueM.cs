/*
 * Validates and converts a custom field that holds a date and time. Values are checked only while
 * the field is visible. An empty value is an error only when the field is required and outside a
 * filter, and non-empty text must parse as a date. ConvertValue turns stored Unix time into local
 * time, and StringValue and CustomEntry write the value back as Unix time.
 */
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Entities.V2;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.LocalizationService;
using System;
using System.Collections.Generic;

namespace IxleZo.Models.TaskModels.CustomFields;

public class DateCustomFieldValueM : CustomFieldValueM
{
    public DateCustomFieldValueM(CustomFieldM customField) : base(customField)
    {
    }

    public override string this[string columnName]
    {
        get
        {
            // A hidden field reports no error.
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
                        // Outside a filter, an empty required value gets the not-empty message and
                        // then the date message as well, because parsing still runs on empty text.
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
    /// Expects Value to be a DateTime or text that Convert.ToDateTime accepts; an empty value gives
    /// null.
    /// </summary>
    public override string StringValue => Value != null && !string.IsNullOrEmpty(Value.ToString()) 
                                              ? TimeExtensions.GetUnixTime(Convert.ToDateTime(Value)).ToString() 
                                              : null;

    public override object ConvertValue(object value)
    {
        try
        {
            if (value == null || string.IsNullOrEmpty(value.ToString()))
                return null;

            // A boxed long is read as seconds first. If that cast or conversion throws, it is
            // retried as milliseconds, and a second failure gives null. Any other boxed type, such
            // as an int, fails both casts.
            return TimeExtensions.ToLocalTime((long)value);
        }
        catch
        {
            try
            {
                return TimeExtensions.ToLocalTimeFromMS((long)value);
            }
            catch
            {
                return null;
            }
        }
    }

    public override KeyValuePair<string, CustomFieldValue> CustomEntry
    {
        // An empty value gives a null CustomFieldValue here, while the base class sends one whose
        // value is null.
        get => new(CustomField.NameTranslit,
                   Value == null || string.IsNullOrEmpty(Value.ToString())
                       ? null
                       : new CustomFieldValue(CustomField.Id, TimeExtensions.GetUnixTime(Convert.ToDateTime(Value))));
    }
}
