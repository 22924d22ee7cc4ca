namespace aTubeCatcher
{
    /// <summary>
    /// Colour schemes offered in the main window, in the order of its colour choice. blue is 0,
    /// the default of the ColorTheme setting, and is also what App uses for any unknown value.
    /// </summary>
    public enum ColorTheme
    {
        blue = 0,
        orange,
        pink,
        bluegreen,
        purple
    }
}
