// The host example's program: builds the host world in the config folder given (or the current one), loads the
// plug-ins, then runs standard input line by line, writing what each line prints; "quit" or the end of
// input ends it.
using System.IO;

namespace HexHost;

public static class Program
{
    public static int Main(string[] args)
    {
        using var host = new Host(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
        System.Console.Write(host.Output());
        string line;
        while (!host.Quit && (line = System.Console.ReadLine()) != null)
        {
            System.Console.WriteLine("> " + line);
            System.Console.Write(host.Execute(line));
        }
        System.Console.Write(host.Execute("quit"));
        return 0;
    }
}
