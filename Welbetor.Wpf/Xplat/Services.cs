using Microsoft.Win32;
using Welbetor.Utils;
using Welbetor.ViewModels;

namespace Welbetor.Wpf.Xplat;

// The Windows implementations of the services App registers.

public class OpenInBrowser : IOpenInBrowser;

public class FileSaveDialogue : IFileSaveDialogue;

public class NetworkStatus : INetworkStatus;

public class HttpHandler : IHttpHandler;

public class Platform : IPlatform;

public class UserLicense : IUserLicense;

public class RenderGetDependencies : IRenderGetDependencies;

public class ThemeProvider : IThemeProvider;

/// <summary>
/// Started by MainWindow: the program follows Windows' app theme (light or dark), now and on
/// every change Windows reports.
/// </summary>
public class WindowInitiator : IWindowInitiator
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public void Init()
    {
        ApplyAppTheme();
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category == UserPreferenceCategory.General)
            {
                ApplyAppTheme();
            }
        };
    }

    /// <summary>
    /// AppsUseLightTheme is 0 for dark apps; without the value Windows shows them light.
    /// </summary>
    private static void ApplyAppTheme()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        Options.Instance.IsDarkMode = key?.GetValue("AppsUseLightTheme") is int light && light == 0;
    }
}
