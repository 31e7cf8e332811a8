namespace I76.Formats.Imaging;

/// <summary>How car texture members are named in the material lookups.</summary>
public static class CarMaterialTable
{
    /// <summary>A member's stem: its file name without folder or extension, lower-cased.</summary>
    public static string StemOf(string member) => Path.GetFileNameWithoutExtension(member).ToLowerInvariant();
}
