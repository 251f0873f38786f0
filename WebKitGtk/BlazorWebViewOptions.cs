/*
 * Holds the settings a Blazor web view is built from: the content root is the host page's folder,
 * and the host path is re-expressed relative to that folder.
 */
using System.IO;

namespace WebKitGtk;

public record BlazorWebViewOptions
{
    private string? contentRoot;

    public required Type RootComponent { get; init; }

    public string HostPath { get; init; } = Path.Combine("wwwroot", "index.html");

    public string ContentRoot => contentRoot ??= Path.GetDirectoryName(Path.GetFullPath(HostPath))!;

    public string RelativeHostPath => Path.GetRelativePath(ContentRoot, HostPath);

    public Func<Uri, Task>? OpenExternally { get; init; }
}
