namespace Welbetor.ViewModels;

public class Options
{
    private bool isDarkMode;

    public static Options Instance { get; } = new();

    /// <summary>
    /// Raised when the system theme changes IsDarkMode; it may come off the UI thread.
    /// </summary>
    public static event EventHandler? SystemThemeChanged;

    public bool IsDarkMode
    {
        get => isDarkMode;
        set
        {
            if (isDarkMode == value)
            {
                return;
            }
            isDarkMode = value;
            SystemThemeChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
