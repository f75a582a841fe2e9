// Stand-in for the DateTimePicker of the Extended WPF Toolkit, which no package registry serves.
// A text box that shows Value in FormatString and reads the text back when it is edited; only
// the members that ScheduleWindow uses.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public enum DateTimeFormat
    {
        FullDateTime,
        Custom
    }

    public class DateTimePicker : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(DateTime?), typeof(DateTimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnFormatChanged));

        public static readonly DependencyProperty FormatProperty = DependencyProperty.Register(
            "Format", typeof(DateTimeFormat), typeof(DateTimePicker),
            new FrameworkPropertyMetadata(DateTimeFormat.FullDateTime, OnFormatChanged));

        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(
            "FormatString", typeof(string), typeof(DateTimePicker),
            new FrameworkPropertyMetadata(null, OnFormatChanged));

        // Set while Text and Value are being brought into step, so neither change echoes back.
        private bool busy;

        public DateTime? Value
        {
            get { return (DateTime?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public DateTimeFormat Format
        {
            get { return (DateTimeFormat)GetValue(FormatProperty); }
            set { SetValue(FormatProperty, value); }
        }

        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }

        private string Pattern
        {
            get { return Format == DateTimeFormat.Custom && FormatString != null ? FormatString : "G"; }
        }

        private static void OnFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DateTimePicker picker = (DateTimePicker)d;
            if (picker.busy) return;
            picker.busy = true;
            picker.Text = picker.Value.HasValue
                ? picker.Value.Value.ToString(picker.Pattern, CultureInfo.CurrentCulture)
                : string.Empty;
            picker.busy = false;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (busy) return;

            // Text that is not a date in the pattern, nor in the culture's own forms, leaves Value
            // empty, so the caller asks for a time.
            busy = true;
            DateTime parsed;
            if (DateTime.TryParseExact(Text, Pattern, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed)
                || DateTime.TryParse(Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
            {
                SetCurrentValue(ValueProperty, parsed);
            }
            else
            {
                SetCurrentValue(ValueProperty, null);
            }
            busy = false;
        }
    }
}
