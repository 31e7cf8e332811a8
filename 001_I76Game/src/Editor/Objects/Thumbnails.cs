using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using I76.Editor.Objects;

namespace I76.Game.Editor.Objects;

/// <summary>
/// A small shared SubViewport that renders catalogue entries to Texture2Ds, so the searchable
/// grid can show actual thumbnails. Renders the model for real, with its own camera and a lit
/// 3D scene.
///
/// These are cached to CacheDir as PNGs so later sessions only have to decode them.
/// </summary>
public partial class Thumbnails: Node
{
    public const int Size = 128;

    SubViewport _vp;
    Node3D _stage;
    Camera3D _cam;

    public required Func<CatalogueItem, Node3D> Model { get; init; }
    public required string CacheDir { get; init; }
    public Action<CatalogueItem, Texture2D> Ready { get; set; }

    // Stats, for the diagnostics.
    public int Rendered { get; private set; }
    public int FromDisk { get; private set; }

    readonly Queue<CatalogueItem> _queue = new();
    readonly HashSet<string> _queued = new();
    readonly Dictionary<string, Texture2D> _done = new();
    CatalogueItem _current;
    int _wait;

    public Texture2D Get(CatalogueItem item) => _done.GetValueOrDefault(Key(item));

    /// <summary>
    /// Every marker of one kind shares a thumbnail, so the key is the kind; waypoints and plain
    /// objects key by name.
    /// </summary>
    static string Key(CatalogueItem i) => i.Marker == MarkerKind.None || i.Marker == MarkerKind.Waypoint
        ? i.Name
        : "marker_" + i.Marker;

    public void Request(CatalogueItem item, bool first)
    {
        string k = Key(item);
        // An item already rendered, or already waiting in the queue, is ignored, so each key
        // renders at most once.
        if (_done.ContainsKey(k) || !_queued.Add(k))
        {
            return;
        }

        // Requests come from the grid, so what's drawn on screen goes first.
        if (first)
        {
            // Puts the new item at the front while keeping the rest in their old order.
            var rest = _queue.ToList();
            _queue.Clear();
            _queue.Enqueue(item);
            foreach (CatalogueItem i in rest)
            {
                _queue.Enqueue(i);
            }
        }
        else
        {
            _queue.Enqueue(item);
        }
    }

    public override void _Ready()
    {
        _vp = new SubViewport
        {
            Size = new Vector2I(Size, Size),
            TransparentBg = true,
            OwnWorld3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            Msaa3D = Viewport.Msaa.Msaa4X,
        };

        AddChild(_vp);
        _stage = new Node3D();
        _vp.AddChild(_stage);
        _cam = new Camera3D
        {
            Fov = 28f,
            Near = 0.05f,
            Far = 4000f,
        };
        _vp.AddChild(_cam);

        _vp.AddChild(new DirectionalLight3D
        {
            RotationDegrees = new Vector3(-48f, 35f, 0f),
            LightEnergy = 1.15f,
            ShadowEnabled = false,
        });
        _vp.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0, 0, 0, 0),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.62f, 0.64f, 0.68f),
                AmbientLightEnergy = 0.9f,
                TonemapMode = Godot.Environment.ToneMapper.Linear,
            },
        });
    }

    public override void _Process(double delta)
    {
        if (_vp == null)
        {
            return;
        }

        // Each model gets a few frames on stage, then the viewport is read back and the next
        // one moves in. Rendering on demand — UpdateMode.Once — rather than every frame.
        if (_current != null)
        {
            // The UpdateMode.Once render needs a few frames to land in the texture; reading
            // earlier can return a blank or stale image.
            if (--_wait > 0)
            {
                return;
            }

            Image img = _vp.GetTexture().GetImage();
            // Only freshly rendered images are written to disk; cache hits skip the save.
            Finish(_current, img, true);
            _current = null;
            Rendered++;
            return;
        }

        // A handful a frame is plenty.
        for (int i = 0; i < 8 && _queue.Count > 0; i++)
        {
            CatalogueItem item = _queue.Dequeue();

            // Cheap path: an earlier session already rendered it.
            string png = Path.Combine(CacheDir, Key(item) + ".png");
            if (File.Exists(png))
            {
                var img = Image.LoadFromFile(png);
                // A cached PNG of another size is ignored and rendered afresh, so changing Size
                // invalidates the old cache.
                if (img != null && img.GetWidth() == Size)
                {
                    Finish(item, img, save: false);
                    FromDisk++;
                    continue;
                }
            }

            // One render at a time: once a model is staged, the loop stops until it has been read
            // back.
            if (Begin(item))
            {
                return;
            }
        }
    }

    bool Begin(CatalogueItem item)
    {
        // Clears the previous model first, or it would appear in the next thumbnail too.
        foreach (Node c in _stage.GetChildren())
        {
            _stage.RemoveChild(c);
            c.QueueFree();
        }

        Node3D n = Model(item);
        // An item with no model is skipped and never finishes, so Get keeps returning null for it.
        if (n == null)
        {
            return false;
        }

        _stage.AddChild(n);

        Aabb box = Bounds(n);
        Vector3 center = box.GetCenter();
        // Floor of 0.5 keeps a tiny or empty model from putting the camera almost on top of it.
        float radius = Math.Max(box.Size.Length() / 2f, 0.5f);

        // Pull back until the bounding sphere fits the vertical FOV, with a little margin.
        float dist = radius / Mathf.Tan(Mathf.DegToRad(_cam.Fov / 2f)) * 1.12f;

        // Front three-quarter — the side a car is actually recognisable from.
        Vector3 dir = new Vector3(0.62f, 0.5f, -0.9f).Normalized();
        _cam.Position = center + dir * dist;
        _cam.LookAt(center);
        // Far plane follows the model's size so large models are never clipped.
        _cam.Far = dist + radius * 4f;

        _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        _current = item;
        _wait = 3;
        return true;
    }

    static Aabb Bounds(Node3D n)
    {
        Aabb? box = null;
        void Walk(Node x, Transform3D t)
        {
            if (x is Node3D n3)
            {
                t = t * n3.Transform;
            }

            // Hidden meshes and Label3D text are left out so they don't stretch the framing.
            if (x is MeshInstance3D mi && mi.Mesh != null && mi.Visible && x is not Label3D)
            {
                Aabb a = t * mi.Mesh.GetAabb();
                box = box == null ? a : box.Value.Merge(a);
            }

            foreach (Node c in x.GetChildren())
            {
                Walk(c, t);
            }
        }

        foreach (Node c in n.GetChildren())
        {
            // Children start from identity, so the box is in the model root's own space, not the
            // root's placement.
            Walk(c, Transform3D.Identity);
        }

        // A model whose root is a mesh rather than a wrapper.
        if (n is MeshInstance3D self && self.Mesh != null)
        {
            // A mesh root replaces whatever its children added.
            box = self.Mesh.GetAabb();
        }

        // Nothing measurable gets a 2×2×2 box standing on the origin.
        return box ?? new Aabb(new Vector3(-1, 0, -1), new Vector3(2, 2, 2));
    }

    void Finish(CatalogueItem item, Image img, bool save)
    {
        if (save)
        {
            try
            {
                Directory.CreateDirectory(CacheDir);
                img.SavePng(Path.Combine(CacheDir, Key(item) + ".png"));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An unwritable project isn't fatal — the editor still works, it just renders
                // every thumbnail afresh next time.
            }
        }

        var tex = ImageTexture.CreateFromImage(img);
        _done[Key(item)] = tex;
        Ready?.Invoke(item, tex);
    }
}
