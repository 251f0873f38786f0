using Welbetor.Utils;

namespace Welbetor.Crawler;

public static class Client
{
    /// <summary>
    /// Sent when a render names no user agent of its own.
    /// </summary>
    public static string UserAgent => $"Mozilla/5.0 (compatible; WelbeTor/{Settings.ApplicationVersion})";
}
