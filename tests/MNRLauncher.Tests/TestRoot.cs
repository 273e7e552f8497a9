using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using MNRLauncher.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MNRLauncher.Tests;

/// <summary>
/// Paths.Root is read once per process from MNR_ROOT: it is pointed at a fresh folder before
/// anything touches Paths, and every test starts from it emptied.
/// </summary>
public abstract class RootTest
{
    [ModuleInitializer]
    internal static void PointRoot()
    {
        var dir = Path.Combine(Path.GetTempPath(), "mnr-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("MNR_ROOT", dir);
    }

    protected RootTest()
    {
        foreach (var d in Directory.GetDirectories(Paths.Root)) Directory.Delete(d, true);
        foreach (var f in Directory.GetFiles(Paths.Root)) File.Delete(f);
    }

    /// <summary>Writes a file under the root (folders made as needed) and returns its path.</summary>
    protected static string Put(string relative, string text = "x")
    {
        var path = Path.Combine(Paths.Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A loopback port free just now, for a stand-in to listen on.</summary>
    protected static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>The path of a file under the project's stubs/ folder.</summary>
    protected static string Stub(string relative)
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "stubs", relative))) d = d.Parent!;
        return Path.Combine(d.FullName, "stubs", relative);
    }
}
