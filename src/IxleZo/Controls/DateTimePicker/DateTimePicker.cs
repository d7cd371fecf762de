/*
 * Holds a date plus separate hour, minute and second parts and combines them into one DateTime
 * value, which is shown in a template text box using FormatString. Setting DateTime splits the
 * value into its parts, and every part setter rebuilds the combined value through
 * SetInputDateTime, so parts and combined value stay in step. Text the user types is parsed back
 * on Enter, or on losing focus when the text is not blank. The text box, toggle and popup are only
 * known after OnApplyTemplate; before that, setters update properties but no text. Closing the
 * popup unchecks the toggle, and the time grid is hidden when the format has no hour pattern.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Collections.Pooled;
using Avalonia.Controls.Shapes;
using Avalonia.Input;

namespace IxleZo.Controls.DateTimePicker
{
    [TemplatePart("PART_TextBoxInputDateTime", typeof(TextBox))]
    [TemplatePart("PART_OpenPopupToggle", typeof(ToggleButton))]
    [TemplatePart("PART_Popup", typeof(Popup))]
    public class DateTimePicker : PickerPresenterBase
    {
        /// <summary>
        /// Its backing field is also rewritten by SetInputDateTime, so this property is raised
        /// whenever Date, Hour, Minute or Second changes, not only when DateTime is set.
        /// </summary>
        public static readonly DirectProperty<DateTimePicker, DateTime?> DateTimeProperty =
            AvaloniaProperty.RegisterDirect<DateTimePicker, DateTime?>
            (
                nameof(DateTime),
                o => o.DateTime,
                (o, v) => o.DateTime = v,
                defaultBindingMode: BindingMode.TwoWay
            );

        public static readonly DirectProperty<DateTimePicker, DateTime?> DateProperty =
            AvaloniaProperty.RegisterDirect<DateTimePicker, DateTime?>
            (
                nameof(Date),
                o => o.Date,
                (o, v) => o.Date = v,
                defaultBindingMode: BindingMode.TwoWay
            );

        public static readonly DirectProperty<DateTimePicker, decimal?> HourProperty =
            AvaloniaProperty.RegisterDirect<DateTimePicker, decimal?>
            (
                nameof(Hour),
                o => o.Hour,
                (x, v) => x.Hour = v,
                defaultBindingMode: BindingMode.TwoWay
            );

        public static readonly DirectProperty<DateTimePicker, decimal?> MinuteProperty =
            AvaloniaProperty.RegisterDirect<DateTimePicker, decimal?>
            (
                nameof(Minute),
                o => o.Minute,
                (o, v) => o.Minute = v,
                defaultBindingMode: BindingMode.TwoWay
            );

        public static readonly DirectProperty<DateTimePicker, decimal?> SecondProperty =
            AvaloniaProperty.RegisterDirect<DateTimePicker, decimal?>
            (
                nameof(Second),
                o => o.Second,
                (o, v) => o.Second = v,
                defaultBindingMode: BindingMode.TwoWay
            );

        public static readonly DirectProperty<DateTimePicker, string> FormatStringProperty =
            AvaloniaProperty.RegisterDirect<DateTimePicker, string>
            (
                nameof(FormatString),
                o => o.FormatString,
                (o, v) => o.FormatString = v,
                defaultBindingMode: BindingMode.TwoWay
            );

        /// <summary>
        /// The four part fields are the source of truth; _dateTime is a cached copy recomputed from
        /// them by SetInputDateTime.
        /// </summary>
        private DateTime? _date;
        private DateTime? _dateTime;
        private decimal? _hour;
        private decimal? _minute;
        private decimal? _second;
        private string _formatString;

        /// <summary>
        /// These stay null until OnApplyTemplate finds the template parts.
        /// </summary>
        private TextBox? _inputDateTextBox;
        private ToggleButton? _openPopupToggle;
        private Popup? _popup;

        public DateTimePicker()
            : base()
        {

        }

        /// <summary>
        /// Only Year, Month and Day of this value are used by GetDateTime, so any time of day it
        /// carries is ignored.
        /// </summary>
        public DateTime? Date
        {
            get => _date;
            set
            {
                SetAndRaise(DateProperty, ref _date, value);
                SetInputDateTime();
            }
        }

        /// <summary>
        /// The getter returns 0 for an unset part, so a date with no time set combines to midnight,
        /// and bindings read 0 rather than null; Minute and Second work the same way.
        /// </summary>
        public decimal? Hour
        {
            get => _hour ?? 0;
            set
            {
                SetAndRaise(HourProperty, ref _hour, value);
                SetInputDateTime();
            }
        }

        public decimal? Minute
        {
            get => _minute ?? 0;
            set
            {
                SetAndRaise(MinuteProperty, ref _minute, value);
                SetInputDateTime();
            }
        }

        public decimal? Second
        {
            get => _second ?? 0;
            set
            {
                SetAndRaise(SecondProperty, ref _second, value);
                SetInputDateTime();
            }
        }

        /// <summary>
        /// Each part assignment below runs SetInputDateTime, so listeners can see intermediate
        /// values: going from day A 10:30:00 to day B 14:05:09 passes through day B 10:30:00, then
        /// day B 14:30:00, and so on. Setting null clears Date first, which makes the combined
        /// value null at once.
        /// </summary>
        public DateTime? DateTime
        {
            get => GetDateTime();
            set
            {
                if (value != null)
                {
                    Date = value.Value.Date;
                    Hour = value.Value.Hour;
                    Minute = value.Value.Minute;
                    Second = value.Value.Second;
                    SetAndRaise(DateTimeProperty, ref _dateTime, value);
                }
                else
                {
                    Date = null;
                    Hour = null;
                    Minute = null;
                    Second = null;
                    SetAndRaise(DateTimeProperty, ref _dateTime, value);
                }
                SetInputDateTime();
            }
        }

        public string FormatString
        {
            // The default contains "HH", so the time grid stays visible. Changing the format does
            // not re-render the text box until some value changes.
            get => _formatString ?? "dd.MM.yyyy HH:mm:ss";
            set
            {
                SetAndRaise(FormatStringProperty, ref _formatString, value);
            }
        }


        /// <summary>
        /// Rebuilds the combined value from the parts and writes it formatted into the text box, or
        /// an empty string when there is no date. Before the template is applied, only the property
        /// is updated.
        /// </summary>
        private void SetInputDateTime()
        {
            SetAndRaise(DateTimeProperty, ref _dateTime, GetDateTime());
            if (_inputDateTextBox != null)
                _inputDateTextBox.Text = _dateTime != null ? _dateTime.Value.ToString(FormatString) : string.Empty;
        }

        /// <summary>
        /// Keeps the toggle in step when the popup closes by other means than the toggle itself.
        /// </summary>
        private void _popup_Closed(object sender, EventArgs e)
        {
            this._openPopupToggle.IsChecked = false;
        }

        /// <summary>
        /// Convert.ToInt32 on a decimal rounds to the nearest integer with ties to even, so an Hour
        /// of 14.5 gives 14. Out-of-range parts such as an Hour of 24 make the DateTime constructor
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        private DateTime? GetDateTime()
        {
            if (Date != null)
                return new DateTime(Date.Value.Year, Date.Value.Month, Date.Value.Day, Convert.ToInt32(Hour), Convert.ToInt32(Minute), Convert.ToInt32(Second));
            return null;
        }

        /// <summary>
        /// Runs SetInputDateTime at the end so that a value set before the template existed shows
        /// up in the text box.
        /// </summary>
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            _inputDateTextBox = e.NameScope.Find<TextBox>("PART_TextBoxInputDateTime");
            _inputDateTextBox.KeyDown += _inputDateTextBox_KeyDown;
            _inputDateTextBox.LostFocus += _inputDateTextBox_LostFocus;

            _openPopupToggle = e.NameScope.Find<ToggleButton>("PART_OpenPopupToggle");
            _popup = e.NameScope.Find<Popup>("PART_Popup");

            var timeGrid = e.NameScope.Find<Grid>("timeGrid");
            // Lowercasing makes both 24-hour "HH" and 12-hour "hh" patterns count. With
            // "dd.MM.yyyy" the time grid is hidden. This check runs only when the template is
            // applied.
            if (!FormatString.ToLower().Contains("hh")) timeGrid.IsVisible = false;

            this._popup.Closed += _popup_Closed;
            SetInputDateTime();
            base.OnApplyTemplate(e);
        }

        /// <summary>
        /// Blank text on focus loss leaves the current value untouched, so clearing the box does
        /// not clear the value.
        /// </summary>
        private void _inputDateTextBox_LostFocus(object? sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace((e.Source as TextBox).Text))
            {
                SetTextBoxDateTime(e.Source as Control);
            }
        }

        /// <summary>
        /// Enter parses even an empty box. Empty text fails both parses, so the value becomes the
        /// current time.
        /// </summary>
        private void _inputDateTextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                SetTextBoxDateTime(e.Source as Control);
        }

        /// <summary>
        /// The result goes through the DateTime setter, so parts, combined value and text all
        /// refresh, reformatting the typed text with FormatString. The last SetInputDateTime drops
        /// any sub-second part, such as that of DateTime.Now.
        /// </summary>
        private void SetTextBoxDateTime(Avalonia.Interactivity.Interactive source)
        {
            // Parsing tries FormatString first, then the current culture. Unparseable text is replaced
            // with the current time rather than rejected.
            if (System.DateTime.TryParseExact((source as TextBox).Text, FormatString, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime dt)
                || System.DateTime.TryParse((source as TextBox).Text, out dt))
                this.DateTime = dt;
            else
                this.DateTime = System.DateTime.Now;
        }
    }
}
