namespace RenderGet.Core;

public static class Conf {
    /// <summary>
    /// Utils builds the profile root from its own "renderget" literal, so renaming this does not
    /// move that folder.
    /// </summary>
    public const string AppName = "renderget";
    public const string AppVersion = "1.1.0";
    public const string AppCopyright = "(c)2024-6 lordanor <lordanor.com>";
    /// <summary>
    /// Both polling intervals are in milliseconds.
    /// </summary>
    public const int PollBrowserCompleteMillis = 64;
    public const int PollOuterWatchMillis = 100;
    // Geometry for the WebView2 window on Windows.
    public const int WindowsWindowWidth = 1152;
    public const int WindowsWindowHeight = 720;
    // Default capture area.
    public const int WindowsCaptureWidth = 1042;
    public const int WindowsCaptureHeight = 807;
    // Sentinel for "no parent process window" (CLI).
    public const int WindowsConsoleParentProcess = -1;
    // Top left corner of the window's spawn position.
    public const int WindowsWindowSpawnTop = 20;
    public const int WindowsWindowSpawnLeft = 20;
}
