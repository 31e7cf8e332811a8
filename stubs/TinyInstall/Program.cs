// Stand-in: the tiny-install writer's command line. It writes a small install in the original
// game's formats, with its own plain content, into the folder given:
//   dotnet run --project stubs/TinyInstall -- [--nitro] OUTDIR
// --nitro writes it Nitro-flavoured (nitro.zfs, nitro.exe, nitscar.def, nitcar.def, m05.cbt), whose main menu offers the scenarios.
#if TINY_INSTALL_EXE
namespace TinyInstall;

static class Program
{
    static int Main(string[] args)
    {
        bool nitro = args.Length == 2 && args[0] == "--nitro";
        if (args.Length != (nitro ? 2 : 1) || args[^1].StartsWith('-'))
        {
            Console.Error.WriteLine("usage: tiny-install [--nitro] OUTDIR   (writes a tiny install in the original game's formats)");
            return 2;
        }
        InstallWriter.Write(args[^1], nitro);
        Console.WriteLine((nitro ? "tiny Nitro install" : "tiny install") + " written to " + Path.GetFullPath(args[^1]));
        return 0;
    }
}
#endif
