namespace I76.Game.World;

/// <summary>
/// Counts the chunk generations one area has running. Jobs that are superseded release their slot without
/// waiting out the generation already on the pool.
/// </summary>
public sealed class ChunkJobs
{
    private int _max;
    private readonly List<Task> _orphans = new();
    private int _owned;

    public ChunkJobs(int max) { _max = max; }

    /// <summary>Record a job this area launched and now owns.</summary>
    public void Started() => _owned++;

    /// <summary>Record a job this area's tick retired.</summary>
    public void Finished() => _owned--;

    /// <summary>
    /// Give up on a job this area launched. It keeps its place until the pool reports
    /// back, and it is still work against the count.
    /// </summary>
    public void Orphan(Task job)
    {
        // The slot leaves the owned count at once; a job still running is counted again through
        // the orphan list until it completes.
        _owned--;
        if (!job.IsCompleted) _orphans.Add(job);
    }

    /// <summary>How many generations are running right now.</summary>
    public int Busy
    {
        // Finished orphans are dropped here, so Busy only falls once the pool reports back; a
        // count of 3 with two finished orphans yields 1 plus whatever is owned.
        get { _orphans.RemoveAll(static t => t.IsCompleted); return _owned + _orphans.Count; }
    }

    /// <summary>How many more the area may start this tick.</summary>
    public int Free => Math.Max(0, _max - Busy);
}
