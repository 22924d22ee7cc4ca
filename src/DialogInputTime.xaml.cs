using System.Windows.Controls;

namespace aTubeCatcher
{
    /// <summary>
    /// Asks how long a screen recording should last. The dialog closes with null when cancelled,
    /// with the picked time (a DateTime whose time of day is the duration) for a limited
    /// recording, or with true for a recording without a limit.
    /// </summary>
    public partial class DialogInputTime : UserControl
    {
        public DialogInputTime()
        {
            InitializeComponent();
            // The length starts at 00:00:00 for the user to edit. Clicking the limit button moves the
            // focus out of the picker, which then reads the typed time before the click closes the
            // dialog.
            LimitTimePicker.SelectedTime = DateTime.Today;
        }
    }
}
