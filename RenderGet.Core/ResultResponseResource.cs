using System.Text.Json.Serialization;

namespace RenderGet.Core;

/// <summary>
/// Represents the response resource data from the browser.
/// Reference: https://developer.mozilla.org/en-US/docs/Web/API/PerformanceResourceTiming
/// </summary>
public class ResultResponseResource
{
    /// <summary>
    /// Constructor for ResultResponseResource.
    /// Required for System.Text.Json deserialization.
    /// </summary>
    [JsonConstructor]
    public ResultResponseResource()
    {
    }

    /// <summary>
    /// Gets or sets the time immediately after the browser finishes establishing the connection with the server.
    /// </summary>
    public double connectEnd { get; set; }

    /// <summary>
    /// Gets or sets the time immediately before the browser starts establishing the connection with the server.
    /// </summary>
    public double connectStart { get; set; }

    /// <summary>
    /// Gets or sets the size (in octets) received for the body (must be buffered and decompressed) of the response.
    /// </summary>
    public double decodedBodySize { get; set; }

    /// <summary>
    /// Gets or sets the time immediately after the browser finishes the domain name lookup for the resource.
    /// </summary>
    public double domainLookupEnd { get; set; }

    /// <summary>
    /// Gets or sets the time immediately before the browser starts the domain name lookup for the resource.
    /// </summary>
    public double domainLookupStart { get; set; }

    /// <summary>
    /// Gets or sets the difference between the entry's startTime and responseEnd (A DOMHighResTimeStamp).
    /// </summary>
    public double duration { get; set; }

    /// <summary>
    /// Gets or sets the size (in octets) received from the fetch (HTTP or cache) of the encoded response body 
    /// (before removing any applied content encodings).
    /// </summary>
    public double encodedBodySize { get; set; }

    /// <summary>
    /// Gets or sets the type of entry ("resource").
    /// </summary>
    public string entryType { get; set; } = null!;

    /// <summary>
    /// Gets or sets the time immediately before the browser starts to fetch the resource.
    /// </summary>
    public double fetchStart { get; set; }

    /// <summary>
    /// Gets or sets a string representing the type of resource.
    /// </summary>
    public string initiatorType { get; set; } = null!;

    /// <summary>
    /// Gets or sets the name of the resource (its URL).
    /// </summary>
    public string name { get; set; } = null!;

    /// <summary>
    /// Gets or sets a string representing the ALPN Protocol ID for the network protocol 
    /// used to fetch the resource (h2, http/1.1, etc.).
    /// </summary>
    public string nextHopProtocol { get; set; } = null!;

    /// <summary>
    /// Gets or sets the time that the last redirect was received.
    /// </summary>
    public double redirectEnd { get; set; }

    /// <summary>
    /// Gets or sets the time that the first redirect was received.
    /// </summary>
    public double redirectStart { get; set; }

    /// <summary>
    /// Gets or sets the time immediately after the browser receives the last byte of the resource response.
    /// </summary>
    public double responseEnd { get; set; }

    /// <summary>
    /// Gets or sets the time immediately after the browser receives the first byte of the response from the server or cache.
    /// </summary>
    public double responseStart { get; set; }

    /// <summary>
    /// Gets or sets the time immediately before the browser starts the handshake process to secure the current connection.
    /// </summary>
    public double secureConnectionStart { get; set; }

    /// <summary>
    /// Gets or sets the time at which the resource fetch started.
    /// </summary>
    public double startTime { get; set; }

    /// <summary>
    /// Gets or sets a number representing the size (in octets) of the fetched resource.
    /// </summary>
    public double transferSize { get; set; }

    /// <summary>
    /// Gets or sets the time immediately before the browser starts the worker thread.
    /// </summary>
    public double workerStart { get; set; }
}
