using System.Windows.Controls;

namespace aTubeCatcher
{
    /// <summary>
    /// A dialog showing a message and an OK button that closes it.
    /// </summary>
    public partial class DialogMessage : UserControl
    {
        public DialogMessage(string message)
        {
            InitializeComponent();
            MessageText.Text = message;
        }
    }
}
