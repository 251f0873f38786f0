namespace Welbetor.Utils;

/// <summary>
/// The request headers of a headless render, read from STDIN.
/// </summary>
public class HeadlessRenderHeaders
{
    public string userAgent = string.Empty;
    /// <summary>
    /// In the options' "scheme:credentials" form.
    /// </summary>
    public string authorization = string.Empty;
    public string xAuthToken = string.Empty;

    /// <summary>
    /// With no redirected input all three stay empty.
    /// </summary>
    public static HeadlessRenderHeaders ReadStdin()
    {
        return Console.IsInputRedirected ? Read(Console.In) : new HeadlessRenderHeaders();
    }

    /// <summary>
    /// "Name: value" lines up to an empty line or the end of input; names are case-insensitive
    /// and other headers are ignored.
    /// </summary>
    internal static HeadlessRenderHeaders Read(TextReader reader)
    {
        var headers = new HeadlessRenderHeaders();
        string? line;
        while (!string.IsNullOrEmpty(line = reader.ReadLine()))
        {
            int colon = line.IndexOf(':');
            if (colon < 0)
            {
                continue;
            }
            string value = line[(colon + 1)..].Trim();
            switch (line[..colon].Trim().ToLowerInvariant())
            {
                case "user-agent":
                    headers.userAgent = value;
                    break;
                case "authorization":
                    headers.authorization = value;
                    break;
                case "x-auth-token":
                    headers.xAuthToken = value;
                    break;
            }
        }
        return headers;
    }
}
