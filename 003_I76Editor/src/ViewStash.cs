namespace I76.Editor;

/// <summary>A parked 3D view and the moment it was parked at. The view stops drawing
/// and sits waiting for the 2D — or another tab — to come back to it; the revision is what
/// it is then redrawn at, so what parking cost is not thrown away.</summary>
public sealed class ViewStash<T> where T : class
{
    private readonly Action<T> _dispose;
    private T? _view;
    private string _key = "";
    private long _revision;

    /// <param name="dispose">A parked view the owner is done with — a tab closing, or replaced.</param>
    public ViewStash(Action<T> dispose) => _dispose = dispose;

    public bool Holds => _view != null;
    public T? View => _view;

    /// <summary>Keeps <paramref name="view"/>, dropping whatever was held (twice-parked is a leak).</summary>
    public void Hold(T view, string key, long revision)
    {
        // Any view already held is disposed first, so only one view is ever parked.
        Drop();
        _view = view;
        _key = key;
        _revision = revision;
    }

    /// <summary>Hands the held view back when (and only when) both match how it was parked.
    /// Otherwise it is disposed, and null returned — a stale view must not be resurrected.</summary>
    public T? Take(string key, long revision)
    {
        if (_view is not {} view) return null;
        // Cleared before comparing, so the stash is empty after any Take whether or not the view
        // matched.
        _view = null;
        // A mismatch on either the key or the revision disposes the view; the caller must then
        // build a fresh one.
        if (_key != key || _revision != revision) { _dispose(view); return null; }
        return view;
    }

    public void Drop()
    {
        if (_view is not {} view) return;
        _view = null;
        _dispose(view);
    }
}
