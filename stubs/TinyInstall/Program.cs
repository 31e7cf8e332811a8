// Stand-in: the tiny-install writer's command line. It writes a small install in the original
// game's formats, with its own plain content, into the folder given:
//   dotnet run --project stubs/TinyInstall -- OUTDIR
#if TINY_INSTALL_EXE
namespace TinyInstall;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1 || args[0].StartsWith('-'))
        {
            Console.Error.WriteLine("usage: tiny-install OUTDIR   (writes a tiny install in the original game's formats)");
            return 2;
        }
        InstallWriter.Write(args[0]);
        Console.WriteLine("tiny install written to " + Path.GetFullPath(args[0]));
        return 0;
    }
}
#endif
