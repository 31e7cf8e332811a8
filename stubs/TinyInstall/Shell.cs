// Stand-in: part of the tiny-install writer (menus' data, movies, controls).
namespace TinyInstall;

static class Shell
{
    public static void Archive(Action<string, byte[]> add) { }
    public static void Write(string root) { }
}
