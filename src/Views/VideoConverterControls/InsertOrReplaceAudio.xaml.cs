/*
 * Code-behind for the insert-or-replace-audio view that only loads its XAML. It sets no
 * DataContext, and its folder click handler has no body, so clicking the folder text does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using aTubeCatcher.Properties;

namespace aTubeCatcher.Views.VideoConverterControls
{
    /// <summary>
    /// Lógica de interacción para InsertOrReplaceAudio.xaml
    /// </summary>
    public partial class InsertOrReplaceAudio : UserControl
    {
        public InsertOrReplaceAudio()
        {
            InitializeComponent();
        }

        private void Carpeta_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }
    }

}
