// Stand-in for the MaterialDesignThemes.Wpf library: TimePicker, here a text box that shows
// SelectedTime as a time of day and reads a typed time back into it.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// The text is read when the box loses focus: an empty text clears SelectedTime, a time keeps
    /// SelectedTime's date (today's if none), anything else is replaced by the current value again.
    /// </summary>
    public class TimePicker : TextBox
    {
        public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(
            nameof(SelectedTime), typeof(DateTime?), typeof(TimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnFormatChanged));

        public static readonly DependencyProperty Is24HoursProperty = DependencyProperty.Register(
            nameof(Is24Hours), typeof(bool), typeof(TimePicker), new PropertyMetadata(false, OnFormatChanged));

        public static readonly DependencyProperty WithSecondsProperty = DependencyProperty.Register(
            nameof(WithSeconds), typeof(bool), typeof(TimePicker), new PropertyMetadata(false, OnFormatChanged));

        public DateTime? SelectedTime
        {
            get { return (DateTime?)GetValue(SelectedTimeProperty); }
            set { SetValue(SelectedTimeProperty, value); }
        }

        public bool Is24Hours
        {
            get { return (bool)GetValue(Is24HoursProperty); }
            set { SetValue(Is24HoursProperty, value); }
        }

        public bool WithSeconds
        {
            get { return (bool)GetValue(WithSecondsProperty); }
            set { SetValue(WithSecondsProperty, value); }
        }

        private string TimeFormat
        {
            get
            {
                if (Is24Hours)
                {
                    return WithSeconds ? "HH:mm:ss" : "HH:mm";
                }
                return WithSeconds ? "h:mm:ss tt" : "h:mm tt";
            }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            ReadText();
        }

        private static void OnFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TimePicker)d).ShowTime();
        }

        private void ShowTime()
        {
            Text = SelectedTime.HasValue ? SelectedTime.Value.ToString(TimeFormat, CultureInfo.CurrentCulture) : string.Empty;
        }

        private void ReadText()
        {
            string text = Text.Trim();
            if (text.Length == 0)
            {
                SelectedTime = null;
            }
            else if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out DateTime time))
            {
                SelectedTime = (SelectedTime?.Date ?? DateTime.Today) + time.TimeOfDay;
            }
            ShowTime();
        }
    }
}
