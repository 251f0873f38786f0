using RenderGet.Core;

namespace Welbetor.Utils;

/// <summary>
/// A renderer of one platform: the Playwright one on Linux, the WebView2 one on Windows.
/// </summary>
public interface IRenderGet
{
    bool IsAvailable();

    /// <summary>
    /// Renders and blocks until the result is there; failures come back as a result, not thrown.
    /// </summary>
    ResultJson RenderGetWrapper(RenderGetOptions rgo);

    Task<ResultJson> RenderGetAsync(RenderGetOptions rgo);
}
