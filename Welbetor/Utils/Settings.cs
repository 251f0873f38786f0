using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace Welbetor.Utils;

public static class Settings
{
    /// <summary>
    /// Flatpak puts this file at the root of every sandbox.
    /// </summary>
    public static bool IsFlatpak => File.Exists("/.flatpak-info");

    public static string ApplicationVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string ApplicationLocalApplicationData =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelbeTor");

    /// <summary>
    /// The optional appsettings.json beside the program.
    /// </summary>
    public static IConfigurationRoot GetConfiguration()
    {
        return new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();
    }
}
