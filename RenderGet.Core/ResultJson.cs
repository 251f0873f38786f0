using System.Text.Json;

namespace RenderGet.Core;

/// <summary>
/// The result of one render, written as JSON through ResultJsonContext.
/// </summary>
public class ResultJson
{
    /// <summary>
    /// A result that carries only a status code, such as 400 for a rejected URL.
    /// </summary>
    public ResultJson(int code)
    {
        this.code = code;
    }

    /// <summary>
    /// The resources and navigations strings are JSON arrays of performance entries from the
    /// page; text that does not parse gives an empty list.
    /// </summary>
    public ResultJson(Uri uri, Uri? terminalUri, int code, List<KeyValuePair<string, string>> headers,
        double seconds, double timeout, string html, string resources, string navigations)
    {
        this.uri = uri;
        this.terminalUri = terminalUri;
        this.code = code;
        this.headers = headers;
        this.seconds = seconds;
        this.timeout = timeout;
        this.html = html;
        this.resources = Parse(resources, ResultResponseResourceContext.Default.ListResultResponseResource);
        this.navigations = Parse(navigations, ResultResponseNavigationContext.Default.ListResultResponseNavigation);
    }

    public Uri? uri { get; set; }

    public Uri? terminalUri { get; set; }

    public int code { get; set; }

    public List<KeyValuePair<string, string>> headers { get; set; } = new();

    /// <summary>
    /// Seconds the request took.
    /// </summary>
    public double seconds { get; set; }

    /// <summary>
    /// The request timeout in seconds.
    /// </summary>
    public double timeout { get; set; }

    public string html { get; set; } = string.Empty;

    public List<ResultResponseResource> resources { get; set; } = new();

    public List<ResultResponseNavigation> navigations { get; set; } = new();

    public ResultJsonMeta __meta__ { get; } = new();

    private static List<T> Parse<T>(string json, System.Text.Json.Serialization.Metadata.JsonTypeInfo<List<T>> typeInfo)
    {
        try
        {
            return JsonSerializer.Deserialize(json, typeInfo) ?? new List<T>();
        }
        catch (JsonException)
        {
            return new List<T>();
        }
    }
}

/// <summary>
/// Data about the request itself rather than the page.
/// </summary>
public class ResultJsonMeta
{
    /// <summary>
    /// The URLs that redirected on the way to the final one, in order.
    /// </summary>
    public List<Uri> requestRedirects { get; set; } = new();
}
