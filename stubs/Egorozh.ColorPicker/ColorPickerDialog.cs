// Stand-in for the Egorozh.ColorPicker library: ColorPickerDialog, whose ShowDialog hands the choice
// to the Windows Forms colour dialog.
using System.Windows;
using System.Windows.Media;

namespace Egorozh.ColorPicker.Dialog
{
    public class ColorPickerDialog : Window
    {
        public Color Color { get; set; }

        /// <summary>
        /// Opens the colour dialog on Color. OK stores the chosen colour in Color and returns true;
        /// cancelling leaves Color as it was and returns false.
        /// </summary>
        public new bool? ShowDialog()
        {
            using (System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog())
            {
                dialog.Color = System.Drawing.Color.FromArgb(Color.A, Color.R, Color.G, Color.B);
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return false;
                }
                Color = Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
                return true;
            }
        }
    }
}
