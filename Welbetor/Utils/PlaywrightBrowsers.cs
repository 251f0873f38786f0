namespace Welbetor.Utils;

public static class PlaywrightBrowsers
{
    /// <summary>
    /// True when both of Playwright's Chromium builds (the browser and the headless shell) stand
    /// under the folder, each in a "name-revision" folder that holds INSTALLATION_COMPLETE.
    /// </summary>
    public static bool Installed(string path)
    {
        return Directory.Exists(path)
            && new[] { "chromium-*", "chromium_headless_shell-*" }.All(pattern =>
                Directory.GetDirectories(path, pattern)
                    .Any(dir => File.Exists(Path.Combine(dir, "INSTALLATION_COMPLETE"))));
    }
}
