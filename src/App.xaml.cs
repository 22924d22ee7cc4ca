/*
 * Sets up the WPF application: it applies the saved UI language when constructed, keeps the app to
 * one instance with a named mutex, and applies the saved colour scheme and dark or light base
 * theme at startup. A second launch does not start a UI; it passes its command-line arguments over
 * a named pipe to the instance already running and exits. The theme methods share one
 * PaletteHelper and follow a read, change, write order on the current MaterialDesign theme. They
 * also rebuild the MahApps brushes so that MahApps controls match the MaterialDesign colours.
 */
using MaterialDesignColors;
using MaterialDesignThemes.MahApps;
using MaterialDesignThemes.Wpf;
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using ResourceDictionary = System.Windows.ResourceDictionary;
using Theme = MaterialDesignThemes.Wpf.Theme;
using System.Diagnostics;
using System.Globalization;
using System.Drawing;

namespace aTubeCatcher;

public partial class App
{
    #region .ctor

    /// <summary>
    /// Reads the Language setting; a null or empty value leaves the thread cultures unchanged.
    /// Setting both CurrentCulture and CurrentUICulture here, before any window exists, affects
    /// number and date formatting as well as resource lookup on the constructing thread. If the
    /// culture constructor throws, the catch leaves the defaults in place.
    /// </summary>
    public App()
    {
        try
        {
            if (!string.IsNullOrEmpty(aTubeCatcher.Properties.Settings.Default.Language))
            {
                CultureInfo? c = new CultureInfo(aTubeCatcher.Properties.Settings.Default.Language);
                if (c != null)
                {
                    Thread.CurrentThread.CurrentCulture = c;
                    Thread.CurrentThread.CurrentUICulture = c;
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

    #endregion .ctor

    #region private fields

    /// <summary>
    /// Shared by setDarkTheme and setColorTheme to read and write the application-wide theme.
    /// </summary>
    private readonly PaletteHelper _paletteHelper = new PaletteHelper();

    #endregion private fields

    private App app = ((App)(Current));

    #region public properties

    public static string AppBaseDir() { return AppContext.BaseDirectory; }

    /// <summary>
    /// Receives the caption colour in setDarkTheme; while it is null, that step is skipped.
    /// </summary>
    public MainWindow? appMainWindow;

    internal string StartupPage { get; set; }
    internal FlowDirection InitialFlowDirection { get; set; }
    internal MaterialDesignThemes.Wpf.BaseTheme InitialTheme { get; set; }

    #endregion public properties

    #region private methods

    /// <summary>
    /// Changes only the base theme on the current theme and keeps the primary and secondary
    /// colours.
    /// </summary>
    private static void ModifyTheme(bool isDarkTheme)
    {
        PaletteHelper paletteHelper = new PaletteHelper();
        Theme theme = paletteHelper.GetTheme();
        theme.SetBaseTheme(isDarkTheme ? BaseTheme.Dark : BaseTheme.Light);
        paletteHelper.SetTheme(theme);
    }

    #endregion private methods

    #region public methods

    /// <summary>
    /// ModifyTheme runs first, so that both the theme read below and the MaterialDesignPaper brush
    /// already reflect the new base. The caption, the MahApps brushes and the final write then
    /// follow from that state.
    /// </summary>
    public void setDarkTheme(bool isDark)
    {
        try
        {
            ModifyTheme(isDark);

            var theme = _paletteHelper.GetTheme();

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            try
            {
                // MaterialDesignPaper is read after ModifyTheme so the caption takes the new
                // background; the colour is packed as 0x00BBGGRR, e.g. R=0x12, G=0x34, B=0x56 gives
                // 0x563412.
                System.Windows.Media.Color color = ((SolidColorBrush)Application.Current.Resources["MaterialDesignPaper"]).Color;
                int rgb = (color.B << 16) | (color.G << 8) | color.R;
                appMainWindow?.SetCaptionColor(rgb);
            }
            catch (Exception ex)
            {
            }

            // Both the ControlzEx base colour and the MaterialDesign-derived MahApps resources are
            // switched, so that controls from both libraries follow the same base.
            if (isDark)
            {
                ControlzEx.Theming.ThemeManager.Current.ChangeThemeBaseColor(Application.Current, "Dark");
                MaterialDesignAssist.SetMahApps(Resources, theme, BaseTheme.Dark);
            }
            else
            {
                ControlzEx.Theming.ThemeManager.Current.ChangeThemeBaseColor(Application.Current, "Light");
                MaterialDesignAssist.SetMahApps(Resources, theme, BaseTheme.Light);
            }

            // The theme read after ModifyTheme is written back here, after the MahApps
            // resources were built from it.
            _paletteHelper.SetTheme(theme);

            stopwatch.Stop();
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Maps the enum to a primary and secondary swatch pair; any value not listed falls to the
    /// default Blue and LightBlue pair. The base theme is kept because the work starts from the
    /// current theme.
    /// </summary>
    public void setColorTheme(ColorTheme colorName, bool isDarkMode)
    {
        try
        {
            System.Windows.Media.Color primary;
            System.Windows.Media.Color secondary;

            switch (colorName)
            {
                case ColorTheme.orange:
                    primary = SwatchHelper.Lookup[MaterialDesignColor.Orange];
                    secondary = SwatchHelper.Lookup[MaterialDesignColor.Red];
                    break;

                case ColorTheme.pink:
                    primary = SwatchHelper.Lookup[MaterialDesignColor.Pink];
                    secondary = SwatchHelper.Lookup[MaterialDesignColor.Red];
                    break;

                case ColorTheme.bluegreen:
                    primary = SwatchHelper.Lookup[MaterialDesignColor.Blue];
                    secondary = SwatchHelper.Lookup[MaterialDesignColor.Lime];
                    break;

                case ColorTheme.purple:
                    primary = SwatchHelper.Lookup[MaterialDesignColor.DeepPurple];
                    secondary = SwatchHelper.Lookup[MaterialDesignColor.Lime];
                    break;

                default:
                    primary = SwatchHelper.Lookup[MaterialDesignColor.Blue];
                    secondary = SwatchHelper.Lookup[MaterialDesignColor.LightBlue];
                    break;
            }

            var newTheme = _paletteHelper.GetTheme();

            newTheme.SetPrimaryColor(primary);
            newTheme.SetSecondaryColor(secondary);
            // The light, mid and dark shades made by SetPrimaryColor and SetSecondaryColor are
            // kept, but each foreground is replaced with white, so text on coloured surfaces is
            // white for every hue.
            newTheme.PrimaryLight = new ColorPair(newTheme.PrimaryLight.Color, Colors.White);
            newTheme.PrimaryMid = new ColorPair(newTheme.PrimaryMid.Color, Colors.White);
            newTheme.PrimaryDark = new ColorPair(newTheme.PrimaryDark.Color, Colors.White);
            newTheme.SecondaryLight = new ColorPair(newTheme.SecondaryLight.Color, Colors.White);
            newTheme.SecondaryMid = new ColorPair(newTheme.SecondaryMid.Color, Colors.White);
            newTheme.SecondaryDark = new ColorPair(newTheme.SecondaryDark.Color, Colors.White);

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            // isDarkMode only tells MahApps which base to build its brushes for; it does not
            // switch the MaterialDesign base theme itself.
            MaterialDesignAssist.SetMahApps(Resources, newTheme, (isDarkMode == true) ? BaseTheme.Dark : BaseTheme.Light);

            _paletteHelper.SetTheme(newTheme);

            stopwatch.Stop();
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Uses the swatch's ExemplarHue as the single primary colour, through the read, change and
    /// write ModifyTheme overload.
    /// </summary>
    private static void ApplyPrimary(Swatch swatch)
    {
        ModifyTheme(theme => theme.SetPrimaryColor(swatch.ExemplarHue.Color));
    }

    /// <summary>
    /// When the swatch or its SecondaryExemplarHue is null, the theme is left untouched.
    /// </summary>
    private static void ApplySecondary(Swatch swatch)
    {
        if (swatch != null && swatch.SecondaryExemplarHue != null)
        {
            ModifyTheme(theme => theme.SetSecondaryColor(swatch.SecondaryExemplarHue.Color));
        }
    }

    /// <summary>
    /// Reads the current theme, lets the action change it, then writes it back; a null action
    /// writes the theme back unchanged.
    /// </summary>
    private static void ModifyTheme(System.Action<Theme> modificationAction)
    {
        var paletteHelper = new PaletteHelper();
        Theme theme = paletteHelper.GetTheme();

        modificationAction?.Invoke(theme);

        paletteHelper.SetTheme(theme);
    }

    #endregion public methods

    #region event handling

    /// <summary>
    /// Created as initially owned by the first instance and held until OnExit disposes it.
    /// </summary>
    private Mutex _mutex;

    /// <summary>
    /// Must match the pipe server name used by the running instance, or Connect finds no peer.
    /// </summary>
    private const string PipeName = "GalneLio_Corp_aTubeCatcherAppPipe";

    protected override void OnExit(ExitEventArgs e)
    {
        _mutex?.Dispose();
        base.OnExit(e);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        bool isNewInstance;
        // isNewInstance is false when another process has already created a mutex of this name.
        _mutex = new Mutex(true, @"GalneLio_Corp_aTubeCatcherAppMutex", out isNewInstance);

        // A second launch hands its arguments to the running copy and then ends the process at
        // once, before base.OnStartup, so StartupUri never opens a main window.
        if (!isNewInstance)
        {
            // Sende die aktuellen Argumente an die laufende Instanz
            SendArgumentsToRunningInstance(e.Args);
            Environment.Exit(0);
        }
        else
        {
            try
            {
                // Colour goes first, with the dark flag, so the MahApps brushes are built for the
                // right base; setDarkTheme then switches the base and the caption colour.
                setColorTheme((ColorTheme)aTubeCatcher.Properties.Settings.Default.ColorTheme, aTubeCatcher.Properties.Settings.Default.DarkTheme);
                setDarkTheme(aTubeCatcher.Properties.Settings.Default.DarkTheme);
            }
            catch (Exception ex)
            {
            }
        }

        base.OnStartup(e);
    }

    /// <summary>
    /// Wire format is one byte from BitConverter.GetBytes(true), which is 1, followed by each
    /// argument as a text line. Connect waits up to 2000 ms and throws on timeout; the catch then
    /// drops the arguments.
    /// </summary>
    private void SendArgumentsToRunningInstance(string[] args)
    {
        try
        {
            using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
            {
                client.Connect(2000); // Timeout von 2 Sekunden
                if (client.IsConnected)
                {
                    // Sende Steuerzeichen für neue Instanz
                    byte[] controlChar = BitConverter.GetBytes(true);
                    client.Write(controlChar, 0, controlChar.Length);

                    // Disposing the writer flushes the lines and closes the pipe, which marks the
                    // end of the arguments for the reader.
                    using (var writer = new StreamWriter(client))
                    {
                        // With no arguments, only the leading byte is sent.
                        foreach (var arg in args)
                        {
                            writer.WriteLine(arg);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

    #endregion event handling
}
