/*
 * Holds one editable attribute value per layer field type. Each class supplies its own validation,
 * display conversion and, for some types, the text sent back. The indexer validates only the
 * "Value" column, and an empty string means no error. Error simply asks the indexer about "Value".
 * ConvertValue turns an incoming raw value into what is shown, and treats null or empty input as
 * "". The date and number classes also override GetValue, which turns the edited Value back into
 * the text that is stored. Each constructor passes the field and the hasChange callback to the
 * base class unchanged.
 */
using System;
using ActiveMapLayersRestAPI.Helpers;
using ActiveMapLayersRestAPI.Models.Rest;

namespace IxleZo.LayersDataEdit.Models
{
    /// <summary>
    /// Free text never fails validation. Only null and empty values are normalised, to "".
    /// </summary>
    internal class StringLayerItemAttributesValueM : LayerItemAttributesValueM
    {
        public StringLayerItemAttributesValueM(LayerField layerField, Action hasChange) : base(layerField, hasChange)
        {
        }

        public override string this[string columnName]
        {
            get
            {
                return "";
            }
        }
        public override string Error => this["Value"];

        public override object? ConvertValue(object? value)
        {
            if (value is null || string.IsNullOrEmpty(value.ToString()))
            {
                return "";
            }

            return value?.ToString();
        }
    }

    /// <summary>
    /// Handled like plain strings: no validation, and null or empty becomes "".
    /// </summary>
    internal class RFidLayerItemAttributesValueM : LayerItemAttributesValueM
    {
        public RFidLayerItemAttributesValueM(LayerField layerField, Action hasChange) : base(layerField, hasChange)
        {
        }

        public override string this[string columnName] => "";

        public override string Error => this["Value"];

        public override object? ConvertValue(object? value)
        {
            if (value is null || string.IsNullOrEmpty(value.ToString()))
            {
                return "";
            }

            return value?.ToString();
        }
    }

    internal class IntLayerItemAttributesValueM : LayerItemAttributesValueM
    {
        public IntLayerItemAttributesValueM(LayerField layerField, Action hasChange) : base(layerField, hasChange)
        {
        }

        /// <summary>
        /// A blank value passes, and so does anything int.TryParse accepts, so "42" passes and
        /// "4.2" or "99999999999" returns the message.
        /// </summary>
        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    
                    var value = Value?.ToString() ?? "";
                    
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return "";
                    }
                    try
                    {
                        if (!int.TryParse(value, out _))
                        {
                            return "Is not an integer value!";
                        }
                    }
                    catch (Exception e)
                    {
                        return e.Message;
                    }
                }
                
                return "";
            }
        }

        public override string Error => this["Value"];

        public override object? ConvertValue(object? value)
        {
            if (value is null || string.IsNullOrEmpty(value.ToString()))
            {
                return "";
            }

            // Normalises the text through Int32, so "0042" becomes "42". There is no catch here,
            // so text that Convert.ToInt32 cannot read throws out of ConvertValue.
            return Convert.ToInt32(value.ToString()).ToString();
        }
    }
    
    internal class LongLayerItemAttributesValueM : LayerItemAttributesValueM
    {
        public LongLayerItemAttributesValueM(LayerField layerField, Action hasChange) : base(layerField, hasChange)
        {
        }

        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    var value = Value?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return "";
                    }
                    try
                    {
                        // Same check as the int class but with the Int64 range, so "99999999999"
                        // passes here.
                        if (!long.TryParse(value, out _))
                        {
                            return "Is not an integer value!";
                        }
                    }
                    catch (Exception e)
                    {
                        return e.Message;
                    }
                }
                return "";
            }
        }

        public override string Error => this["Value"];

        public override object ConvertValue(object value)
        {
            if (value is null || string.IsNullOrEmpty(value.ToString()))
            {
                return "";
            }

            // Normalises through Int64, so "0042" becomes "42". Unreadable text throws, because
            // there is no catch.
            return Convert.ToInt64(value.ToString()).ToString();
        }
    }
    
    internal class DateLayerItemAttributesValueM : LayerItemAttributesValueM
    {
        public DateLayerItemAttributesValueM(LayerField layerField, Action hasChange) : base(layerField, hasChange)
        {
        }

        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    var value = Value?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return "";
                    }
                    try
                    {
                        // Dots are turned into commas before DateTime.TryParse runs under the
                        // current culture. Whether "01.02.2020" passes therefore depends on that
                        // culture accepting commas as date separators.
                        value = value.Replace('.', ',');
                        if (!DateTime.TryParse(value, out _))
                        {
                            return "It's not a date";
                        }
                    }
                    catch (Exception e)
                    {
                        return e.Message;
                    }
                }
                return "";
            }
        }
        
        public override string Error => this["Value"];
        
        public override object? ConvertValue(object? value)
        {
            try
            {
                if (value is null || string.IsNullOrEmpty(value.ToString()))
                {
                    return "";
                }
                
                // The incoming value is read as a whole-number millisecond count and converted by
                // ToLocalTimeFromMS. Anything that is not an Int64, or that fails in the helper,
                // shows as "".
                return Convert.ToInt64(value.ToString()).ToLocalTimeFromMS();
            }
            catch
            {
                return "";
            }
        }
        public override string? GetValue()
        {
            if (Value is null || string.IsNullOrWhiteSpace(Value.ToString()))
            {
                return "";
            }

            // Works in the other direction from ConvertValue: the edited value is parsed with
            // Convert.ToDateTime and sent as the GetUnixTime result in text form.
            return Convert.ToDateTime(Value).GetUnixTime().ToString();
        }
    }
    
    internal class NumItemAttributesValueM : LayerItemAttributesValueM
    {
        public NumItemAttributesValueM(LayerField layerField, Action hasChange) : base(layerField, hasChange)
        {
        }

        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    var value = Value?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return "";
                    }
                    try
                    {
                        // Both ',' and '.' are replaced by the current culture's decimal
                        // separator, so "3.5" and "3,5" pass under either convention. A grouped
                        // value such as "1,000.5" becomes "1.000.5" under a '.' culture and fails.
                        value = value.Replace(",",System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".",System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                        if (!double.TryParse(value, out _))
                        {
                            return "It's not a double";
                        }
                    }
                    catch (Exception e)
                    {
                        return e.Message;
                    }
                }
                return "";
            }
        }
        
        public override string Error => this["Value"];
        
        public override object? ConvertValue(object? value)
        {
            try
            {
                if (value is null || string.IsNullOrEmpty(value.ToString()))
                {
                    return "";
                }
                
                // Uses the same separator swap, then prints the double in the current culture, so
                // "3.5" shows as "3,5" where ',' is the separator. Any parse failure shows as "".
                return double.Parse(value.ToString().Replace(",",System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".",System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator)).ToString();
            }
            catch
            {
                return "";
            }
        }
        
        public override string? GetValue()
        {
            if (Value is null || string.IsNullOrWhiteSpace(Value.ToString()))
            {
                return "";
            }

            // Outgoing numbers always use '.', so "3,5" is sent as "3.5".
            return Value.ToString().Replace(',', '.');
        }
    }
    
    internal class DateTimeLayerItemAttributesValueM : LayerItemAttributesValueM
    {
        public DateTimeLayerItemAttributesValueM(LayerField layerField, Action hasChange) : base(layerField, hasChange)
        {
        }

        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    var value = Value?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return "";
                    }
                    try
                    {
                        // Unlike the date-only class, the text goes to DateTime.TryParse as typed,
                        // with no dot-to-comma swap.
                        if (!DateTime.TryParse(value, out _))
                        {
                            return "It's not a date";
                        }
                    }
                    catch (Exception e)
                    {
                        return e.Message;
                    }
                }
                return "";
            }
        }
        
        public override string Error => this["Value"];
        
        public override object? ConvertValue(object? value)
        {
            try
            {
                if (value is null || string.IsNullOrEmpty(value.ToString()))
                {
                    return "";
                }
                
                // The same millisecond-to-local-time conversion as the date class, with "" for
                // anything unreadable.
                return Convert.ToInt64(value.ToString()).ToLocalTimeFromMS();
            }
            catch
            {
                return "";
            }
        }
        
        public override string? GetValue()
        {
            if (Value is null || string.IsNullOrWhiteSpace(Value.ToString()))
            {
                return "";
            }

            return Convert.ToDateTime(Value).GetUnixTime().ToString();
        }
    }
    
    /// <summary>
    /// Only validation is overridden, so ConvertValue and GetValue come from the base class.
    /// </summary>
    internal class BooleanTimeLayerItemAttributesValueM : LayerItemAttributesValueM
    {
        public BooleanTimeLayerItemAttributesValueM(LayerField layerField, Action hasChange) : base(layerField, hasChange)
        {
        }

        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    var value = Value?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return "";
                    }
                    try
                    {
                        // bool.TryParse accepts only "true" or "false" in any letter case, so "1"
                        // or "yes" returns the message.
                        if (!bool.TryParse(value, out _))
                        {
                            return "It's not a bool";
                        }
                    }
                    catch (Exception e)
                    {
                        return e.Message;
                    }
                }
                return "";
            }
        }
        
        public override string Error => this["Value"];
    }
}
