namespace RenderGet.Core;

/// <summary>
/// Decides which requests of a render carry its credentials: only those to the first party's
/// scheme, host and port.
/// </summary>
public static class AuthScope
{
    public static bool Allows(Uri firstParty, Uri request)
    {
        return request.Scheme == firstParty.Scheme
            && string.Equals(request.Host, firstParty.Host, StringComparison.OrdinalIgnoreCase)
            && request.Port == firstParty.Port;
    }

    /// <summary>
    /// Turns the options' "scheme:credentials" (split at the first colon) into the Authorization
    /// header value; schemes other than Basic and Bearer give null.
    /// </summary>
    public static string? AuthorizationHeader(string? authorization)
    {
        string[] parts = (authorization ?? string.Empty).Split(':', 2);
        if (parts.Length == 2
            && (parts[0].Equals("Basic", StringComparison.OrdinalIgnoreCase)
                || parts[0].Equals("Bearer", StringComparison.OrdinalIgnoreCase)))
        {
            return $"{parts[0]} {parts[1]}";
        }
        return null;
    }

    /// <summary>
    /// The Authorization and X-Auth-Token headers that apply to this one request; none outside
    /// the scope.
    /// </summary>
    public static Dictionary<string, string> HeadersFor(Uri firstParty, Uri request, string? authorization,
        string? xAuthToken)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Allows(firstParty, request))
        {
            return headers;
        }
        if (AuthorizationHeader(authorization) is string header)
        {
            headers["Authorization"] = header;
        }
        if (!string.IsNullOrEmpty(xAuthToken))
        {
            headers["X-Auth-Token"] = xAuthToken;
        }
        return headers;
    }
}
