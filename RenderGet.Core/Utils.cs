using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RenderGet.Core;

public static class Utils {
    // Non-zero once an orphan sweep has been kicked off; the sweep runs at most
    // once per process.
    private static int orphanSweepRun;

    public const int MaxRedirects = 50;

    // Root for all per-process profile directories. All instances (CLI and
    // window) live under the same parent so orphan sweeps can find each other.
    private static string ProfileRoot {
        get {
            return Path.Combine(Path.GetTempPath(), "renderget");
        }
    }

    // Path to this process's profile directory, without creating it on disk.
    public static string GetProfileDirectoryPath (string hostName) {
        // The "pid-{pid}" prefix is what the orphan sweep parses, so other processes keep this
        // directory while this process is alive.
        return Path.Combine(ProfileRoot, $"pid-{Environment.ProcessId}-{hostName}");
    }

    // Profile directory for this process, created on demand.
    public static string GetProfileDirectory () {
        // Same naming as the host variant. CreateDirectory does nothing when the folder already
        // exists.
        string path = Path.Combine(ProfileRoot, $"pid-{Environment.ProcessId}");
        Directory.CreateDirectory(path);
        return path;
    }

    // Profile directory for this process tagged with the hostname, created
    // on demand.
    public static string GetProfileDirectory (string hostName) {
        string path = GetProfileDirectoryPath(hostName);
        Directory.CreateDirectory(path);
        return path;
    }

    // Removes profile directories left behind by ended processes. A directory
    // is kept while its owning process is alive; every other directory under
    // the profile root is deleted in the background.
    public static void ClearOrphanProfileDirectories () {
        // Exchange returns the previous value, so only the first caller on any thread starts the
        // sweep.
        if (Interlocked.Exchange(ref orphanSweepRun, 1) != 0) {
            return;
        }
        // Runs off the calling thread so the caller never waits on folder deletion.
        Task.Run(SweepOrphanProfileDirectories);
    }

    private static void SweepOrphanProfileDirectories () {
        HashSet<int> running = new HashSet<int>();
        try {
            foreach (Process process in Process.GetProcesses()) {
                running.Add(process.Id);
                process.Dispose();
            }
        } catch {
            // cannot tell which processes are alive, so delete nothing
            return;
        }
        // Directory names are "pid-{pid}" or "pid-{pid}-{host}". A directory
        // is kept only while its owner process is alive.
        foreach (DirectoryInfo directory in EnumerateProfileDirectories()) {
            int? owner = OwnerProcessId(directory.Name);
            if (owner is int pid && running.Contains(pid)) {
                continue;
            }
            // Names that are not profile directories get no owner and are deleted too.
            TryDelete(directory);
        }
    }

    // The owner process id of a profile directory name, or null when the
    // name is not a renderget profile directory.
    private static int? OwnerProcessId (string directoryName) {
        if (!directoryName.StartsWith("pid-", StringComparison.Ordinal)) {
            return null;
        }
        int start = "pid-".Length;
        // The first dash after the prefix ends the id, so hostnames with dashes still parse:
        // "pid-42-my-host" gives 42.
        int dash = directoryName.IndexOf('-', start);
        string pidPart = dash < 0
            ? directoryName[start..]
            : directoryName[start..dash];
        return int.TryParse(pidPart, out int pid) ? pid : null;
    }

    private static IEnumerable<DirectoryInfo> EnumerateProfileDirectories () {
        DirectoryInfo root = new DirectoryInfo(ProfileRoot);
        if (!root.Exists) {
            return Array.Empty<DirectoryInfo>();
        }
        try {
            return root.GetDirectories();
        } catch (UnauthorizedAccessException) {
            return Array.Empty<DirectoryInfo>();
        } catch (IOException) {
            return Array.Empty<DirectoryInfo>();
        }
    }

    private static void TryDelete (DirectoryInfo dir) {
        try {
            // Folders that are locked or in use stay until a later process sweeps again.
            dir.Delete(recursive: true);
        } catch (UnauthorizedAccessException) {
        } catch (IOException) {
        }
    }

    public static List<Uri> GetRedirects(List<Uri> navigations, Uri terminus) {
        if (terminus == null) {
            return new List<Uri>();
        }

        // Uri's == compares values, not references.
        int lastIndex = navigations.FindLastIndex(navigation => navigation == terminus);
        if (lastIndex < 0) {
            return navigations.ToList();
        }

        // Everything before the last visit to the terminus: [a, b, c, b] with terminus b gives [a,
        // b, c]. A terminus that never appears gives a copy of all navigations.
        return navigations.GetRange(0, lastIndex);
    }


    [SupportedOSPlatform("windows10.0.19041")]
    private static bool KeyExists(RegistryKey baseKey, string subKeyName) {
        using RegistryKey? subKey = baseKey.OpenSubKey(subKeyName);
        return subKey != null;
    }

    [SupportedOSPlatform("windows10.0.19041")]
    public static bool HasWebview2() {
        const string webview2Key = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        bool hasUserWebView2 = KeyExists(Registry.CurrentUser, webview2Key);

        const string machineWebview2Key = @"Software\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        bool hasMachineWebView2 = KeyExists(Registry.LocalMachine, machineWebview2Key);

        // Either a per-user or a per-machine install counts.
        return hasUserWebView2 || hasMachineWebView2;
    }

}
