namespace I76.Tests;

/// <summary>The tiny install stubs/TinyInstall writes, once per run for each area of tests, so that what one area adds
/// to its install (a map, a cache) stays out of the others'.</summary>
static class TinyInstalls
{
    public static Lazy<string> Once(string name) => new(() =>
    {
        string d = Path.Combine(Path.GetTempPath(), name + "-" + Environment.ProcessId);
        TinyInstall.InstallWriter.Write(d);
        return d;
    });
}
