namespace I76.Formats.Shell;

/// <summary>
///  Reads an `i76-hd-menus` pack - the zip, or its content folder the way our
///  release and our dev tree keep it. ONE thing in front of both, so the
///  loaders share a single way of reading the pack.
///
///  Names are relative to the pack's `tex-menu/`, lowercase, forward slashes.
/// </summary>
public abstract class HdSource:IDisposable{
 public abstract string Origin{get;}
 public abstract int Count{get;}
 /// <summary>Case-insensitive, `/` or `\` - a model's `materialfile` is windows-shaped.</summary>
 public abstract bool Exists(string rel);
 public abstract byte[]? Read(string rel);
 /// <summary>
 /// Null when the pack has no readable pack.json.
 /// </summary>
 public HdPackInfo? Info{get;protected set;}
 public virtual void Dispose(){}

 /// <summary>
 /// Example: "\Tex-Menu\A.png" becomes "tex-menu/a.png", the key form used for lookups.
 /// </summary>
 protected static string Norm(string rel)=>rel.Replace('\\','/').TrimStart('/').ToLowerInvariant();
}
