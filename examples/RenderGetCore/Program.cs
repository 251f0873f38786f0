using RenderGet.Core;

// Prints this process's profile folder for the first party's host, sweeps the folders of ended
// processes (in the background: a short run like this one may end before the sweep does), and
// prints the credential headers each request URL gets (none outside the scope).
List<Uri?> urls = args.Skip(2)
    .Select(arg => Uri.TryCreate(arg, UriKind.Absolute, out Uri? uri) ? uri : null)
    .ToList();
if (urls.Count < 1 || urls.Contains(null))
{
    Console.Error.WriteLine("usage: RenderGetCore AUTHORIZATION X_AUTH_TOKEN FIRST_PARTY_URL [REQUEST_URL...]");
    return 1;
}
Uri firstParty = urls[0]!;

Console.WriteLine($"profile: {Utils.GetProfileDirectory(firstParty.Host)}");
Utils.ClearOrphanProfileDirectories();
foreach (Uri request in urls.Skip(1).OfType<Uri>())
{
    Console.WriteLine(request);
    foreach (KeyValuePair<string, string> header in AuthScope.HeadersFor(firstParty, request, args[0], args[1]))
    {
        Console.WriteLine($"  {header.Key}: {header.Value}");
    }
}
return 0;
