using I76.Formats.Imaging;
using I76.Formats.Vfs;

namespace I76.Game.Shell;

/// <summary>What a car's paint is, read from the sidecar file kept beside its VCF. An empty name or
/// the mission's own car ("*mission") has none.</summary>
public static class CarPaints
{
    /// <summary>The paint for one VCF name, read from the addon dictionary.</summary>
    public static CarPaint? Of(string vcf)
        => string.IsNullOrEmpty(vcf) || vcf == "*mission"
            ? null
            : CarSidecar.Read(AssetVfs.Addon.GetValueOrDefault(CarSidecar.NameOf(vcf)));

    /// <summary>As <see cref="Of(string)"/>, but reading through the given VFS.</summary>
    public static CarPaint? Of(AssetVfs vfs, string vcf)
        => string.IsNullOrEmpty(vcf) || vcf == "*mission"
            ? null
            : CarSidecar.Read(vfs.TryRead(CarSidecar.NameOf(vcf)));
}
