using System.Text.Json.Serialization;

namespace RenderGet.Core;

/// <summary>
/// Represents the navigation timing data of the document from the browser.
/// Reference: https://developer.mozilla.org/en-US/docs/Web/API/PerformanceNavigationTiming
/// </summary>
public class ResultResponseNavigation : ResultResponseResource
{
    /// <summary>
    /// Constructor for ResultResponseNavigation.
    /// Required for System.Text.Json deserialization.
    /// </summary>
    [JsonConstructor]
    public ResultResponseNavigation()
    {
    }

    /// <summary>
    /// Gets or sets the time immediately after the current document's DOMContentLoaded event handler completes.
    /// </summary>
    public double domContentLoadedEventEnd { get; set; }

    /// <summary>
    /// Gets or sets the time immediately before the current document's DOMContentLoaded event handler starts.
    /// </summary>
    public double domContentLoadedEventStart { get; set; }

    /// <summary>
    /// Gets or sets the time immediately before the user agent sets the document's readyState to "complete".
    /// </summary>
    public double domComplete { get; set; }

    /// <summary>
    /// Gets or sets the time immediately before the user agent sets the document's readyState to "interactive".
    /// </summary>
    public double domInteractive { get; set; }

    /// <summary>
    /// Gets or sets the time when the load event of the current document is completed.
    /// </summary>
    public double loadEventEnd { get; set; }

    /// <summary>
    /// Gets or sets the time immediately before the current document's load event handler starts.
    /// </summary>
    public double loadEventStart { get; set; }

    /// <summary>
    /// Gets or sets the number of redirects since the last non-redirect navigation.
    /// </summary>
    public double redirectCount { get; set; }

    /// <summary>
    /// Gets or sets the type of navigation ("navigate", "reload", "back_forward" or "prerender").
    /// </summary>
    public string type { get; set; } = null!;
}
