using System.Reflection;
using System.Windows.Controls;

namespace aTubeCatcher
{
    /// <summary>
    /// The About dialog: the program's name and the version of its assembly, and a close button.
    /// </summary>
    public partial class DialogAboutBox : UserControl
    {
        public DialogAboutBox()
        {
            InitializeComponent();
            AssemblyName assembly = Assembly.GetExecutingAssembly().GetName();
            ProgramName.Text = assembly.Name;
            ProgramVersion.Text = assembly.Version?.ToString();
        }
    }
}
