using System;
using System.IO;
using System.Linq;
using HexHost;

// Each test runs on its own host world and config folder, with the plug-ins loaded as the host
// example loads them; Run feeds player input lines and returns what was printed.
public abstract class HostTest : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "hex-test-" + Guid.NewGuid().ToString("N"));
    protected readonly Host Host;

    protected HostTest() { Host = new Host(Folder); }

    protected string Run(params string[] lines) => string.Concat(lines.Select(Host.Execute));

    public void Dispose()
    {
        Host.Dispose();
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}
