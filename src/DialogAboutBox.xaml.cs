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
            var product = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            ProgramName.Text = string.IsNullOrEmpty(product) ? assembly.Name : product;
            ProgramVersion.Text = assembly.Version?.ToString();
        }
    }
}
