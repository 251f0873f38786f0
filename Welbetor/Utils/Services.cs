namespace Welbetor.Utils;

// The services the program registers; each platform implements them.

public interface IOpenInBrowser;

public interface IFileSaveDialogue;

public interface INetworkStatus;

public interface IHttpHandler;

public interface IWindowInitiator
{
    /// <summary>
    /// Called once the main window exists.
    /// </summary>
    void Init();
}

public interface IPlatform;

public interface IUserLicense;

public interface IRenderGetDependencies;

public interface IThemeProvider;
