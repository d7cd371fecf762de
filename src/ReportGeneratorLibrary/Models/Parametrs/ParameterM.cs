/*
 * View-model wrappers that hold the value a user enters for one report parameter, check it, and
 * turn it into a typed result. ParameterM keeps the raw Value with change notification and answers
 * IDataErrorInfo. Each subclass overrides the indexer to validate Value for its type, and returns
 * an empty string when the value is valid. ConvertValue maps incoming data, either a plain value
 * or a list of choices, to something to store, and some overrides fill list properties as a side
 * effect. StringValue turns Value back into a typed result. Date pairs are linked through
 * SecondDateInPerion, so EditPeriod can fill a start and an end at once.
 */
using ActiveMapLayersRestAPI.Helpers;
using ActiveMapLayersRestAPI.Models.Rest;
using ReportGeneratorLibrary.Services;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace ReportGeneratorLibrary.Models.Parametrs
{
    /// <summary>
    /// Base for every parameter type. Error mirrors the "Value" column, and the base indexer
    /// reports no error for any name, so a type that does not override it always counts as valid.
    /// </summary>
    public abstract class ParameterM : VMBase, IDataErrorInfo
    {
        /// <summary>
        /// The wrapped metadata. Header, ToolTip, Name, Type and IsRequired all read straight from
        /// it, and it is never replaced after construction.
        /// </summary>
        private readonly ReportParameter _reportParameter;
        private object _value;

        protected ParameterM(ReportParameter reportParameter)
        {
            _reportParameter = reportParameter;
        }

        public ReportParameter Parameter { get { return _reportParameter; } }

        /// <summary>
        /// The setter goes through VMBase's OnPropertyChanged helper, so a change is announced
        /// under the Value name. Subclasses can override it to normalise input, as ArrayParameterM
        /// does.
        /// </summary>
        public virtual object Value { get { return _value; } set { this.OnPropertyChanged(ref _value, value, () => Value); } }
        public string Header { get { return Parameter.Description; } }
        public string ToolTip { get { return Parameter.Hint; } }
        public string Name { get { return Parameter.Name; } }
        public string Type { get { return Parameter.ParameterType; } }
        public bool IsRequired { get { return Parameter.Required; } }

        /// <summary>
        /// Typed form of Value. The base hands back Value unchanged, while overrides parse it and
        /// so need Value to be set and well formed.
        /// </summary>
        public virtual object StringValue { get { return Value; } }

        public virtual string Error { get { return this["Value"]; } }

        /// <summary>
        /// An empty string means no error for the named property.
        /// </summary>
        public virtual string this[string columnName] { get { return ""; } }

        /// <summary>
        /// Identity mapping. Overrides parse strings or absorb list data, and return a fallback
        /// value instead of throwing.
        /// </summary>
        public virtual object ConvertValue(object value)
        { return value; }
    }

    /// <summary>
    /// Date parameter whose output is the result of GetUnixTime. It shares the period logic of
    /// DateAbstractParametrM.
    /// </summary>
    public class TimestampParameterM : DateAbstractParametrM
    {
        public TimestampParameterM(ReportParameter reportParameter) : base(reportParameter)
        { }

        /// <summary>
        /// Parses Value with DateTime.Parse under the current culture, so a null or unparseable
        /// Value throws here rather than producing an error text.
        /// </summary>
        public override object StringValue { get { return DateTime.Parse(Value.ToString()).GetUnixTime(); } }

        /// <summary>
        /// Null or empty input gives null. Otherwise the text goes through CurrentValueTime, and
        /// any exception it raises is swallowed and also yields null.
        /// </summary>
        public override object ConvertValue(object value)
        {
            try
            {
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                {
                    return null;
                }

                return value.ToString().CurrentValueTime();
            }
            catch
            {
                return null;
            }
        }

        public override string Error
        {
            get
            {
                return this["Value"];
            }
        }

        /// <summary>
        /// The checks run in order: empty and required gives the required message, empty and
        /// optional is valid, and anything else must pass DateTime.TryParse after dots are turned
        /// into commas. Names other than Value are always valid.
        /// </summary>
        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    var valueStr = Value != null ? Value.ToString() : "";
                    if (string.IsNullOrWhiteSpace(valueStr) && IsRequired)
                    {
                        return "Is required parametr";
                    }

                    if (string.IsNullOrWhiteSpace(valueStr))
                    { return ""; }

                    try
                    {
                        valueStr = valueStr.Replace('.', ',');
                        if (!DateTime.TryParse(valueStr, out _))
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
    }

    /// <summary>
    /// Same shape as TimestampParameterM, but validation runs CurrentValueTime itself instead of
    /// DateTime.TryParse, so a value passes only if that conversion succeeds.
    /// </summary>
    public class DateParameterM : DateAbstractParametrM
    {
        public DateParameterM(ReportParameter reportParameter) : base(reportParameter)
        { }

        public override object StringValue { get { return DateTime.Parse(Value.ToString()).GetUnixTime(); } }

        public override object ConvertValue(object value)
        {
            try
            {
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                {
                    return null;
                }

                return value.ToString().CurrentValueTime();
            }
            catch
            {
                return null;
            }
        }

        public override string Error
        {
            get
            {
                return this["Value"];
            }
        }

        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    var valueStr = Value != null ? Value.ToString() : "";
                    if (string.IsNullOrWhiteSpace(valueStr) && IsRequired)
                    {
                        return "Is required parametr";
                    }

                    if (string.IsNullOrWhiteSpace(valueStr))
                    { return ""; }

                    // Runs the same conversion as ConvertValue and discards the result. If the
                    // conversion throws, its exception message becomes the error text.
                    try
                    {
                        valueStr.CurrentValueTime();
                        return "";
                    }
                    catch (Exception e)
                    {
                        return e.Message;
                    }
                }

                return "";
            }
        }
    }

    /// <summary>
    /// Free-text parameter with no conversion. The only rule is that a required value must contain
    /// a non-whitespace character.
    /// </summary>
    public class StringParameterM : ParameterM
    {
        public StringParameterM(ReportParameter reportParameter) : base(reportParameter)
        { }

        public override string Error
        {
            get
            {
                return this["Value"];
            }
        }

        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    var valueStr = Value != null ? Value.ToString() : "";
                    if (string.IsNullOrWhiteSpace(valueStr) && IsRequired)
                    {
                        return "Is required parametr";
                    }
                    if (string.IsNullOrWhiteSpace(valueStr))
                    {
                        return "";
                    }
                }
                return "";
            }
        }
    }

    /// <summary>
    /// Integer parameter that can also act as a drop-down. When ConvertValue receives a
    /// ParametrValues sequence, it switches IsList on and fills ListValues and SelectedValue. From
    /// then on validation is skipped, and the selected item's Id is the output.
    /// </summary>
    public class IntParameterM : ParameterM
    {
        private System.Collections.Generic.IEnumerable<ListItemValue> _listValues;
        private ListItemValue _selectedValue;
        private bool _isList;

        public IntParameterM(ReportParameter reportParameter) : base(reportParameter)
        { }

        public override object StringValue
        {
            get
            {
                // A selected list item wins over typed text. Without a selection, Value must be
                // non-null: blank text gives an empty string, and any other text goes to
                // int.Parse, which throws on non-integer text.
                if (SelectedValue != null) { return SelectedValue.Id; }
                if (!string.IsNullOrWhiteSpace(Value.ToString())) { return int.Parse(Value.ToString()); }
                return "";
            }
        }

        public ListItemValue SelectedValue { get { return _selectedValue; } set { this.OnPropertyChanged(ref _selectedValue, value, () => SelectedValue); } }

        public System.Collections.Generic.IEnumerable<ListItemValue> ListValues { get { return _listValues; } set { this.OnPropertyChanged(ref _listValues, value, () => ListValues); } }
        public bool IsList { get { return _isList; } set { this.OnPropertyChanged(ref _isList, value, () => IsList); } }

        public override object ConvertValue(object value)
        {
            try
            {
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                {
                    return "";
                }

                // A ParametrValues sequence marks a list parameter, and anything else is treated
                // as a single number.
                var converted = value as System.Collections.Generic.IEnumerable<ActiveMapLayersRestAPI.Models.ReportsWS.ParametrValues>;

                // The parse runs before the list check. For non-numeric input it fails and leaves
                // result at 0, so "42" gives 42 but "abc" gives 0 rather than an error.
                _ = int.TryParse(value.ToString(), out var result);
                if (converted == null)
                {
                    return result;
                }

                // Sets the list flag, builds one item per element from its Id and Name, and
                // preselects the first item, which is null when the sequence is empty.
                IsList = true;
                var list = new System.Collections.Generic.List<ListItemValue>();
                foreach (var item in converted)
                {
                    list.Add(new ListItemValue(item.Id, item.Name));
                }

                ListValues = list;
                SelectedValue = list.FirstOrDefault();

                return list;
            }
            catch
            {
                return "";
            }
        }

        public override string Error
        {
            get
            {
                return this["Value"];
            }
        }

        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    // In list mode there is no typed text to check, so the value is always valid.
                    if (IsList)
                    { return ""; }

                    var valueStr = Value != null ? Value.ToString() : "";
                    if (string.IsNullOrWhiteSpace(valueStr) && IsRequired)
                    {
                        return "Is required parametr";
                    }

                    if (string.IsNullOrWhiteSpace(valueStr))
                    { return ""; }

                    try
                    {
                        if (!int.TryParse(valueStr, out _))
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
    }

    /// <summary>
    /// Decimal parameter with no ConvertValue or StringValue override, so Value passes through
    /// unchanged. Only the indexer adds number checks.
    /// </summary>
    public class NumberParameterM : ParameterM
    {
        public NumberParameterM(ReportParameter reportParameter) : base(reportParameter)
        { }

        public override string Error
        {
            get
            {
                return this["Value"];
            }
        }

        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    var valueStr = Value != null ? Value.ToString() : "";
                    if (string.IsNullOrWhiteSpace(valueStr) && IsRequired)
                    {
                        return "Is required parametr";
                    }

                    if (string.IsNullOrWhiteSpace(valueStr))
                    { return ""; }

                    try
                    {
                        // Both comma and dot become the current culture's decimal separator before
                        // double.TryParse, which uses that same culture, so either mark is
                        // accepted. With a comma separator, "3.5" becomes "3,5" and parses.
                        valueStr = valueStr.Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                        if (!double.TryParse(valueStr, out _))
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
    }

    /// <summary>
    /// Boolean parameter. Both its output and its conversion rely on bool.Parse, which accepts only
    /// true or false in any letter case, with surrounding whitespace allowed.
    /// </summary>
    public class BoolParameterM : ParameterM
    {
        public BoolParameterM(ReportParameter reportParameter) : base(reportParameter)
        { }

        /// <summary>
        /// Throws if Value is null or not boolean text. The indexer reports these cases instead of
        /// throwing.
        /// </summary>
        public override object StringValue { get { return bool.Parse(Value.ToString()); } }

        /// <summary>
        /// Empty, null or unparseable input gives an empty string, not false.
        /// </summary>
        public override object ConvertValue(object value)
        {
            try
            {
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                {
                    return "";
                }

                return bool.Parse(value.ToString());
            }
            catch
            {
                return "";
            }
        }

        public override string Error
        {
            get
            {
                return this["Value"];
            }
        }

        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    var valueStr = Value != null ? Value.ToString() : "";
                    if (string.IsNullOrWhiteSpace(valueStr) && IsRequired)
                    {
                        return "Is required parametr";
                    }

                    if (string.IsNullOrWhiteSpace(valueStr))
                    { return ""; }

                    try
                    {
                        if (!bool.TryParse(valueStr, out _))
                        {
                            return "Is not an boolean value!";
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
    }

    /// <summary>
    /// Parameter chosen from a list of strings. ConvertValue loads the choices and preselects the
    /// first one, and the output is the selected string, or null when nothing is selected. There is
    /// no indexer override, so the value always counts as valid.
    /// </summary>
    public class ListParameterM : ParameterM
    {
        private System.Collections.Generic.IEnumerable<string> _listValues;
        private string _selectedValue;

        public ListParameterM(ReportParameter reportParameter) : base(reportParameter)
        { }

        public System.Collections.Generic.IEnumerable<string> ListValues { get { return _listValues; } set { this.OnPropertyChanged(ref _listValues, value, () => ListValues); } }
        public string SelectedValue { get { return _selectedValue; } set { this.OnPropertyChanged(ref _selectedValue, value, () => SelectedValue); } }

        public override object StringValue { get { return SelectedValue?.ToString(); } }

        public override object ConvertValue(object value)
        {
            try
            {
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                {
                    return "";
                }

                // A plain string is not a string sequence. For such input listItems is null,
                // ListValues is set to null, and FirstOrDefault then throws, which the catch turns
                // into an empty string.
                var listItems = value as System.Collections.Generic.IEnumerable<string>;
                ListValues = listItems;
                SelectedValue = listItems.FirstOrDefault();

                return listItems;
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Comma-separated integers, held as text in Value and emitted as an int sequence.
    /// </summary>
    public class ArrayParameterM : ParameterM
    {
        public ArrayParameterM(ReportParameter reportParameter) : base(reportParameter)
        { }

        public override object StringValue
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Value?.ToString()))
                {
                    var valueStr = Value?.ToString().Replace(".", ",");
                    // Splits on commas, drops blank pieces and parses the rest with int.Parse.
                    // Select is deferred, so parsing and any exception happen only when the caller
                    // enumerates the result. For example, "1,,2," yields 1 and 2.
                    return valueStr.Split(',').Where(w => !string.IsNullOrWhiteSpace(w)).Select(w => int.Parse(w));
                }

                return "";
            }
        }

        public override object Value
        {
            get => base.Value;
            set
            {
                // Every non-null value is stored as text, with dots turned into commas, so "1.2.3"
                // is kept as "1,2,3".
                if (value != null) { value = value.ToString().Replace('.', ','); }
                base.Value = value;
            }
        }

        public override object ConvertValue(object value)
        {
            try
            {
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                {
                    return "";
                }

                // An int sequence is joined with commas, so 1, 2, 3 becomes "1,2,3". Any other
                // value leaves listItems null, string.Join throws, and the catch yields an empty
                // string.
                var listItems = value as System.Collections.Generic.IEnumerable<int>;

                return string.Join(",", listItems);
            }
            catch
            {
                return "";
            }
        }

        public override string Error
        {
            get
            {
                return this["Value"];
            }
        }

        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    var valueStr = Value != null ? Value.ToString() : "";
                    if (string.IsNullOrWhiteSpace(valueStr) && IsRequired)
                    {
                        return "Is required parametr";
                    }

                    if (string.IsNullOrWhiteSpace(valueStr))
                    { return ""; }

                    // Only digits and commas pass, so spaces, minus signs and any other characters
                    // all give this message.
                    if (!IsDigitsOnly(valueStr))
                    {
                        return "Containt letters";
                    }
                }

                return "";
            }
        }

        /// <summary>
        /// Ordinal character scan that accepts '0' to '9' and commas. An empty string counts as
        /// valid.
        /// </summary>
        private bool IsDigitsOnly(string str)
        {
            foreach (char c in str)
            {
                if (c < '0' || c > '9')
                {
                    if (c != ',')
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Integer layer id. There is no conversion, Value passes out unchanged, and validation only
    /// checks int.TryParse.
    /// </summary>
    public class LayerIdParameterM : ParameterM
    {
        public LayerIdParameterM(ReportParameter reportParameter) : base(reportParameter)
        { }

        public override string Error
        {
            get
            {
                return this["Value"];
            }
        }

        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    var valueStr = Value != null ? Value.ToString() : "";
                    if (string.IsNullOrWhiteSpace(valueStr) && IsRequired)
                    {
                        return "Is required parametr";
                    }

                    if (string.IsNullOrWhiteSpace(valueStr))
                    { return ""; }

                    try
                    {
                        if (!int.TryParse(valueStr, out _))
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
    }

    /// <summary>
    /// Shared base for date parameters. A start-date parameter points at its end-date partner, and
    /// EditPeriod fills both from a named period.
    /// </summary>
    public abstract class DateAbstractParametrM : ParameterM
    {
        private DateAbstractParametrM _secondDateInPerion;

        protected DateAbstractParametrM(ReportParameter reportParameter) : base(reportParameter)
        { }

        /// <summary>
        /// Partner that receives the period end. Its setter raises no change notification, and it
        /// must be set before EditPeriod runs, because that method writes to it without a check.
        /// </summary>
        public DateAbstractParametrM SecondDateInPerion { get { return _secondDateInPerion; } set { _secondDateInPerion = value; } }

        public bool IsDateVisibility { get { return Parameter.Period; } }

        public bool Period { get { return Parameter.Period; } }

        /// <summary>
        /// Maps a period keyword to a start and an end, then writes the start to this parameter and
        /// the end to the partner. Unknown keywords fall back to the today range.
        /// </summary>
        public void EditPeriod(string date)
        {
            DateTime start;
            DateTime end;

            switch (date)
            {
                case "today":
                    start = SystemTime.Now.Date;
                    end = SystemTime.Now;
                    break;

                case "yesterday":
                    start = SystemTime.Now.Date.AddDays(-1);
                    // 86399 seconds after midnight, which is 23:59:59 of yesterday.
                    end = start.AddSeconds(24 * 60 * 60 - 1);
                    break;

                case "thisweek":
                    start = SystemTime.Now.StartOfWeek(DayOfWeek.Monday);
                    end = SystemTime.Now;
                    break;

                case "lastweek":
                    var startPrevWeek = SystemTime.Now.StartOfWeek(DayOfWeek.Monday);
                    // Steps back 604800 seconds (seven days) from this week's start. Adding 604799
                    // seconds then ends the range one second before this week begins.
                    start = startPrevWeek.AddSeconds(-(7 * 24 * 60 * 60));
                    end = start.AddSeconds(7 * 24 * 60 * 60 - 1);
                    break;

                case "thismonth":
                    start = SystemTime.Today.StartOfMonth();
                    end = SystemTime.Now;
                    break;

                case "lastmonth":
                    var startCurentMonth = SystemTime.Today.StartOfMonth();
                    start = startCurentMonth.AddMonths(-1);
                    // The end is one second before the first day of the month after start, so the
                    // range covers the whole previous month.
                    var nextMonthStart = new SystemTime(start.Year, start.Month, 1).AddMonths(1);
                    end = nextMonthStart.AddSeconds(-1);
                    break;

                default:
                    start = SystemTime.Now.Date;
                    end = SystemTime.Now;
                    break;
            }

            // A date_without_time parameter keeps only the date part. The partner is checked by
            // its own Type, so the start and the end can differ in precision.
            if (Type.Equals("date_without_time"))
            {
                Value = start.Date;
            }
            else
            {
                Value = start;
            }

            if (SecondDateInPerion.Type.Equals("date_without_time"))
            {
                SecondDateInPerion.Value = end.Date;
            }
            else
            {
                SecondDateInPerion.Value = end;
            }
        }

        public override string Error
        {
            get
            {
                return this["Value"];
            }
        }

        public override string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    var valueStr = Value != null ? Value.ToString() : "";
                    if (string.IsNullOrWhiteSpace(valueStr) && IsRequired)
                    {
                        return "Is required parametr";
                    }

                    if (string.IsNullOrWhiteSpace(valueStr))
                    { return ""; }

                    try
                    {
                        valueStr = valueStr.Replace('.', ',');
                        if (!DateTime.TryParse(valueStr, out _))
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
    }
}
