namespace RenderGet.Core;

/// <summary>
/// What to render and how: the URL, where the result goes, the time limits in seconds, the window
/// and profile handling and the request headers.
/// </summary>
public class RenderGetOptions
{
    public Uri uri = null!;
    public string outfile = string.Empty;
    public double timeoutRequest;
    public double timeoutPostJsRenderedReady;
    public bool minimized;
    public bool clearProfile;
    public string userAgent = string.Empty;
    /// <summary>
    /// "scheme:credentials", where the scheme is Basic or Bearer.
    /// </summary>
    public string authorization = string.Empty;
    public string xAuthToken = string.Empty;

    public RenderGetOptions()
    {
    }

    public RenderGetOptions(Uri uri, string outfile, double timeoutRequest, double timeoutPostJsRenderedReady,
        bool minimized, bool clearProfile, string userAgent, string authorization, string xAuthToken)
    {
        this.uri = uri;
        this.outfile = outfile;
        this.timeoutRequest = timeoutRequest;
        this.timeoutPostJsRenderedReady = timeoutPostJsRenderedReady;
        this.minimized = minimized;
        this.clearProfile = clearProfile;
        this.userAgent = userAgent;
        this.authorization = authorization;
        this.xAuthToken = xAuthToken;
    }
}
