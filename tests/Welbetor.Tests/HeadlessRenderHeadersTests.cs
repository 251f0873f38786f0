/*
 * Checks that HeadlessRenderHeaders.Read takes header lines only up to the first blank line,
 * matches names regardless of case, skips lines without a colon, splits at the first colon only
 * and trims values.
 */
using Welbetor.Utils;

namespace Welbetor.Tests;

public class HeadlessRenderHeadersTests
{
    [Fact]
    public void HeadersAreReadUpToTheEmptyLine()
    {
        // The X-Auth-Token after the blank line must not replace "tok".
        var headers = HeadlessRenderHeaders.Read(new StringReader(
            "user-agent: Test/1.0\nAccept: text/html\nno colon here\nAUTHORIZATION: Basic:dTpw\nX-Auth-Token:  tok \n\nX-Auth-Token: later\n"));

        Assert.Equal("Test/1.0", headers.userAgent);
        Assert.Equal("Basic:dTpw", headers.authorization);
        Assert.Equal("tok", headers.xAuthToken);
    }

    [Fact]
    public void EmptyInputGivesEmptyHeaders()
    {
        var headers = HeadlessRenderHeaders.Read(new StringReader(""));

        // Concatenation turns null into "", so this passes whether each field is null or empty.
        Assert.Equal("", headers.userAgent + headers.authorization + headers.xAuthToken);
    }
}
