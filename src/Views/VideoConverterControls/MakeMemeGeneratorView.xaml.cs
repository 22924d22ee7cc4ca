/*
 * Hosts the meme generator view with its own MakeMemeGeneratorViewModel as DataContext. A state
 * passed to the constructor must be a single string, unlike the string[] taken by the other
 * converter controls, and is handed to the view model's selectFile command. Clicking the folder
 * text opens that folder in Explorer.
 */
using System;
using System.Diagnostics;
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
    /// Lógica de interacción para MakeMemeGeneratorView.xaml
    /// </summary>
    public partial class MakeMemeGeneratorView : UserControl
    {
        /// <summary>
        /// The type check is exact, so any state that is not a single string, a string[] included,
        /// is ignored.
        /// </summary>
        public MakeMemeGeneratorView(Object state) : this()
        {
            //llamado desde un drop de ficheros
            //UserControl hijo
            if (state != null && this.DataContext != null && state.GetType() == typeof(String))
            {
                (this.DataContext as MakeMemeGeneratorViewModel).selectFile.Execute(state);
            }
        }
        public MakeMemeGeneratorView()
        {
            InitializeComponent();
            this.DataContext = new MakeMemeGeneratorViewModel();
        }

        private void Carpeta_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The path is quoted so spaces stay in one Explorer argument. Any launch failure
                // is swallowed.
                Process.Start("explorer", "\"" + this.carpeta.Text + "\"");
            }
            catch (Exception)
            {
            }
        }
    }
}
