/*
 * Tests RenderGet.Core without a browser. It checks ResultJson serialization through the
 * source-generated context and the parsing of performance text into resource and navigation lists,
 * including text that fails to parse. It also covers the code-only error result, trimming of the
 * visited URL list by GetRedirects, naming of profile directories and the once-per-process orphan
 * sweep, and the origin check and header building in AuthScope.
 */
using System.Diagnostics;
using System.Text.Json;
using RenderGet.Core;

namespace RenderGet.Core.Tests;

public class RenderGetCoreTests
{
    [Fact]
    public void ResultJsonIsWrittenWithParsedEntriesAndRedirects()
    {
        var uri = new Uri("http://127.0.0.1:8080/start");
        // The last two arguments are the resource and navigation timing JSON text, which the
        // constructor parses into lists.
        var result = new ResultJson(uri, new Uri("http://127.0.0.1:8080/end"), 200,
            [new("Content-Type", "text/html")], 1.5, 30, "<html></html>",
            """[{"name":"http://127.0.0.1:8080/a.js","startTime":1.5,"duration":2,"transferSize":300,"serverTiming":[]}]""",
            """[{"type":"navigate","startTime":0,"duration":9,"domContentLoadedEventEnd":7,"loadEventEnd":8.5}]""")
        {
            __meta__ = { requestRedirects = [uri] }
        };

        using var json = JsonDocument.Parse(JsonSerializer.Serialize(result, ResultJsonContext.Default.ResultJson));
        JsonElement root = json.RootElement;
        Assert.Equal(200, root.GetProperty("code").GetInt32());
        // Headers serialize as objects with Key and Value properties.
        Assert.Equal("text/html", root.GetProperty("headers")[0].GetProperty("Value").GetString());
        Assert.Equal("<html></html>", root.GetProperty("html").GetString());
        Assert.Equal(300, root.GetProperty("resources")[0].GetProperty("transferSize").GetDouble());
        Assert.Equal("navigate", root.GetProperty("navigations")[0].GetProperty("type").GetString());
        Assert.Equal(8.5, root.GetProperty("navigations")[0].GetProperty("loadEventEnd").GetDouble());
        // A Uri serializes as its string form.
        Assert.Equal("http://127.0.0.1:8080/start",
            root.GetProperty("__meta__").GetProperty("requestRedirects")[0].GetString());
    }

    [Fact]
    public void PerformanceTextThatDoesNotParseGivesEmptyLists()
    {
        var uri = new Uri("http://127.0.0.1/");
        // "not json" fails to parse and the object is not an array; both give empty lists rather
        // than an exception.
        var result = new ResultJson(uri, uri, 200, [], 0, 30, "", "not json", "{\"type\":1}");

        Assert.Empty(result.resources);
        Assert.Empty(result.navigations);
    }

    [Fact]
    public void RejectedUrlGivesA400Result()
    {
        // The code-only constructor still serializes resources as an empty array, not null.
        string json = JsonSerializer.Serialize(new ResultJson(400), ResultJsonContext.Default.ResultJson);

        using var doc = JsonDocument.Parse(json);
        Assert.Equal(400, doc.RootElement.GetProperty("code").GetInt32());
        Assert.Empty(doc.RootElement.GetProperty("resources").EnumerateArray());
    }

    [Fact]
    public void GetRedirectsEndsBeforeTheLastVisitToTheTerminus()
    {
        Uri a = new("http://a.test/"), b = new("http://b.test/"), c = new("http://c.test/");

        // With [a, b, c, b] and terminus b, the list is cut before the last b, giving [a, b, c]; a
        // terminus that was never visited leaves the list whole, and null gives an empty list.
        Assert.Equal([a, b, c], Utils.GetRedirects([a, b, c, b], new Uri("http://b.test/")));
        Assert.Equal([a, b], Utils.GetRedirects([a, b], c));
        Assert.Empty(Utils.GetRedirects([a, b], null!));
    }

    [Fact]
    public void OrphanSweepRemovesEndedProcessesFoldersOnce()
    {
        // Profile folders sit under the temp directory's renderget folder and are named
        // pid-<process id>, with an optional -host suffix.
        string root = Path.Combine(Path.GetTempPath(), "renderget");
        string own = Utils.GetProfileDirectory();
        string ownHost = Utils.GetProfileDirectory("my-host");
        Assert.Equal(Path.Combine(root, $"pid-{Environment.ProcessId}"), own);
        Assert.Equal(Path.Combine(root, $"pid-{Environment.ProcessId}-my-host"), ownHost);

        // The true command exits at once, which gives the id of a process that has ended.
        using var ended = Process.Start("true")!;
        ended.WaitForExit();
        string orphan = Directory.CreateDirectory(Path.Combine(root, $"pid-{ended.Id}-host")).FullName;
        string stranger = Directory.CreateDirectory(Path.Combine(root, "not-a-profile")).FullName;

        Utils.ClearOrphanProfileDirectories();
        // The test polls for up to 10 seconds, so the sweep may finish after the call returns.
        SpinWait.SpinUntil(() => !Directory.Exists(orphan) && !Directory.Exists(stranger), TimeSpan.FromSeconds(10));

        Assert.False(Directory.Exists(orphan));
        Assert.False(Directory.Exists(stranger));
        // Folders of the running process survive the sweep.
        Assert.True(Directory.Exists(own));
        Assert.True(Directory.Exists(ownHost));

        // The sweep runs once per process: a second call leaves a new orphan alone.
        Directory.CreateDirectory(orphan);
        Utils.ClearOrphanProfileDirectories();
        // Gives any sweep time to run before the folder is checked.
        Thread.Sleep(500);
        Assert.True(Directory.Exists(orphan));
        Directory.Delete(orphan);
    }

    [Fact]
    public void AuthScopeKeepsCredentialsToTheFirstParty()
    {
        var first = new Uri("http://127.0.0.1:8080/page");

        // Scheme, host and port must all match: localhost is refused even though it reaches the
        // same machine as 127.0.0.1.
        Assert.True(AuthScope.Allows(first, new Uri("http://127.0.0.1:8080/other.js")));
        Assert.False(AuthScope.Allows(first, new Uri("http://127.0.0.1:8081/")));
        Assert.False(AuthScope.Allows(first, new Uri("https://127.0.0.1:8080/")));
        Assert.False(AuthScope.Allows(first, new Uri("http://localhost:8080/")));

        // The split is at the first colon, and the scheme keeps its case: "bearer:a:b" gives
        // "bearer a:b". A Digest value, a value with no colon and null each give null.
        Assert.Equal("Basic dTpw", AuthScope.AuthorizationHeader("Basic:dTpw"));
        Assert.Equal("bearer a:b", AuthScope.AuthorizationHeader("bearer:a:b"));
        Assert.Null(AuthScope.AuthorizationHeader("Digest:abc"));
        Assert.Null(AuthScope.AuthorizationHeader("Basic"));
        Assert.Null(AuthScope.AuthorizationHeader(null));

        var inScope = AuthScope.HeadersFor(first, new Uri("http://127.0.0.1:8080/x"), "Bearer:t", "tok");
        Assert.Equal("Bearer t", inScope["Authorization"]);
        Assert.Equal("tok", inScope["X-Auth-Token"]);
        // A request outside the first party gets no headers at all, while a Digest credential
        // gives only X-Auth-Token.
        Assert.Empty(AuthScope.HeadersFor(first, new Uri("http://127.0.0.1:9/x"), "Bearer:t", "tok"));
        Assert.Equal(["X-Auth-Token"], AuthScope.HeadersFor(first, first, "Digest:x", "tok").Keys);
    }
}
