using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Editor;
using I76.Editor.Objects;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;
using I76.Formats.Vfs;
using Godot;
using Environment = System.Environment;
using Vector3 = System.Numerics.Vector3;
using EditPath = I76.Editor.Paths.PathStore;
namespace I76.Game.Editor;
public static class EditorSession
{
    public static bool Active { get; private set; }
    public static bool Playtest { get; set; }
    // The orbit camera restored after a playtest, captured before the running world replaces it.
    public static float[] PlaytestAt { get; set; }
    // The editor's own aim at the switch: if the object sits under the mouse, the playtest camera stands
    // where the editor's does rather than away where the switch was clicked. Cleared once it lands.
    public static System.Nullable<(Vector3 From, Vector3 Dir)> PlaytestRay { get; set; }
    // The reason a ray could not be carried, from the editor side.
    public static string PlaytestNoRay { get; set; }
    // The install the running world reads from: its own, or the override granted for the session.
    public static GameInstall Install { get; set; }
    // The world the game loaded for the session, handed over by the loader as soon as it is read and
    // before anything is built from it: that is when the session binds to it (Prepare).
    public static MissionWorld World
    {
        get => _world;
        set
        {
            _world = value;
            if (value != null) Prepare(value, new ModelAssembler(new AssetVfs(Install)).ResolveDefinition);
        }
    }
    private static MissionWorld _world;
    // Where the bakes of the session's install are cached, and the install they are baked from; null until
    // an install is known.
    public static string CacheDir => Install == null ? null : ProjectSettings.GlobalizePath("user://cache/bake");
    public static string Source => Install?.Root;
    public static ushort[] Samples { get; private set; }
    public static bool Modified { get; private set; }
    public static UndoStack Undo { get; private set; }
    // The straight roads (ROADS.md): authored apart from the levels.cf bytes, applied at load as a section
    // of the same shape the terrain paints from. Its own record of an edited session, like the heights.
    public static I76.Editor.Roads.RoadStore Roads { get; private set; }
    // The FSM paths (§8.6): the table the missions link by 1-based index, its strings inline, and the click
    // editor that finds, renames and resequences a position. A path drawn or cleared resolves through the
    // assembly into the payload the mission carries in place of the base rows; a path neither touched by the
    // click editor nor under an object's control falls through to the install exactly as before (PATHS.md).
    public static EditPath Paths { get; private set; }
    // The pose an official install's map was first entered from, and whether the terrain has been
    // taken yet: the view is dropped over the map, the world is told to stand down until then, and
    // the first ground home is remembered from.
    public static float[] Pose { get; set; }
    public static bool EnvTaken { get; set; }
    // When the editor picked its world up, and the spot home: only after the descent has come home, so a
    // switched world's buildings stage before the view rests rather than appearing once the map is shown.
    public static ulong SwitchedAtMs { get; set; }
    public static MapLook Look { get; private set; }

    // The placed pickups and obstacles and their undo (§8): rebuilt with each entry, since a switched
    // world is new each time.
    public static ObjectLayer Layer { get; private set; }
    // The captured catalogue: pickup.object entries both sides already have, the shapes to pick a pickup
    // from while the game is still to define its catalogue (§8.2).
    public static List<CatalogueItem> Catalogue { get; set; }

    public static string Mission { get; private set; } = "";

    public static TerrainDocument Doc { get; private set; }
    // The toolbar's open tab, kept across the session's rebuilds: typing the name rewrites the header
    // buttons, and without hanging on to it the first keystroke shut the panel and threw the scrub away.
    public static int StyleTab { get; set; } = -1;

    // ---- Start a session for a mission ------------------------------
    // Its own session folder, empty: the first save of a new world writes into it and carries what it
    // needs, and the editor's exit takes it away again.
    public static void Begin(string mission)
    {
        // Begin always ends any earlier session first; starting over a live one drops its heights,
        // undo and documents rather than merging them.
        End();
        SessionStore.Begin();
        Active = true;
        // Kept lower-case so it compares with the id Capture stores, whatever case the caller
        // passed.
        Mission = mission.ToLowerInvariant();
    }

    // The session: singletons at stake, carried grids, the active documents. A switched world is
    // never carried back into the install, its mission folder goes, and the game's editor state is
    // reset so the world behind the editor comes back clean.
    public static void End()
    {
        // Every flag is cleared first, so a playtest or modified state never outlives the session
        // it belonged to.
        Modified = Playtest = Active = false;
        PlaytestAt = null;
        PlaytestRay = null;
        PlaytestNoRay = null;
        Samples = null;
        Undo = null;
        Pose = null;
        Doc = null;
        Roads = null;
        Paths = null;
        Layer = null;
        Look = null;
        _world = null;
        StyleTab = -1;
        // The intersection session and the stash are dropped before the store ends, so nothing
        // from this world is carried into the next Begin.
        I76.Game.Editor.Intersections.IntersectionSession.End();
        Boot.Main.Stash.Drop();
        SessionStore.End();
    }

    // Bind the session to the world the game loaded: the carried heights when there are any and
    // they fit, else the world's own, else a fresh document, and the editor's first snapshot.
    public static void Prepare(MissionWorld world, Func<string, string> resolveDefinition)
    {
        // The world's own look, so the editor can hold it and restore it to the file; a world reporting none
        // (the damaged-file question the game renderer carries too) holds the game's fallback instead (§6.8).
        MapLook fileLook = WorldSettings.Read(world.Mission) is { } ws ? MapLook.Of(ws) : null;
        var ambient = Look;
        // A look held from before the switch that differs from the file's is written into the
        // mission and the world re-reads it; when Patch reports false, the world keeps its own
        // look.
        if (ambient != null && !ambient.Equals(fileLook) && WorldSettings.Patch(world.Mission, ambient))
            world.RefreshLook();
        string arena = WorldSettings.ArenaName(world.Mission)?.Trim();
        // Only read from the mission when nothing is held, so a session's edited roads survive a
        // switch to playtest and back.
        if (Roads == null) Roads = I76.Editor.Roads.RoadStore.FromMission(world.Mission.Data);
        // The intersections at this place: each at the place's clean level and seeding
        // the fourth-segment offer, the playtest world reading what the session holds rather than the
        // install.
        I76.Game.Editor.Intersections.IntersectionSession.Prepare(world, Roads);
        // Before the core reads the grid, the document and the look: the world's own render and the
        // editor's working surface follow the overridden bytes (ROADS.md "The mission file").
        if (Roads.Dirty)
        {
            world.Mission.RoadOverride = Roads.ToSegments();
        }
        // Same rule as the roads: held paths outlive a switch, and only dirty ones become the
        // world's FSM payload.
        if (Paths == null) Paths = EditPath.FromMission(world.Mission.Data);
        if (Paths.Dirty)
        {
            world.Mission.FsmOverride = Paths.Payload();
            GD.Print($"editor: the world reads the edited paths ({Paths.Count} table entries{(Playtest ? ", playtest" : "")})");
        }
        var doc = new TerrainDocument(world.Terrain, world.Mission.Name, string.IsNullOrEmpty(arena) ? world.Mission.Name : arena,
            world.Mission.Path, Install?.AddonDir, Install, Roads);
        doc.InitLook(fileLook, Look);
        doc.Paths = Paths;
        // Revision 8 worlds leave the horizon fixed; every other revision allows it to be edited.
        doc.HorizonEditable = !(world.Mission.WorldRevision() == 8u);
        if (Samples is { } kept)
        {
            // A held snapshot that does not match this map's grid is reported, and the document
            // keeps the world's own heights.
            if (!doc.Restore(kept))
                GD.PrintErr("editor: the carried heights do not fit the map");
            // The modified flag is reapplied after Restore, so restored heights are not taken for
            // a fresh edit, nor a carried edit for a clean map.
            doc.SetModified(Modified);
        }
        // Before the placements and the markers: a switched world's tables seed the composed editor rows
        // through the document, so the first save peels matching bytes out of the mission and the object
        // tables instead of all of them riding twice and a playtest carrying a dangling byte reference
        // (MISSIONS.md "Map and object tables").
        Layer ??= new ObjectLayer(MapDocument.Load(world.Mission.Path), resolveDefinition, Roads);
        // A playtest world built from the stash is a throwaway: the layer is not rebound to its
        // ground or its resolver, and the document is not kept.
        bool switched = Playtest && Boot.Main.Stash.Holds;
        if (!switched)
        {
            Layer.Resolve = resolveDefinition;
            Layer.Ground = (x, z) => (float)world.BilinearHeight(x, z);
            doc.Layer = Layer;
        }
        // Cleared before refilling, so the world shows exactly the layer's items and none of its
        // own twice.
        world.Placements.Clear();
        world.Placements.AddRange(Layer.Items.Select(i => i.Placement));
        // The roads' fourth segments as markers, and their crossings as the core's reef tiles:
        // after the placements, over the grids the world just read, so the reef and the marker
        // agree with what the mission carries. The offer is peeled when the session ends.
        I76.Game.Editor.Intersections.IntersectionSession.Sync(world);
        // The playtest game owns its own navigator: don't seed one bound to the throwaway document.
        if (switched) return;
        Doc = doc;
        // Made only once, and then pointed at each new document, so undo history survives a switch
        // while acting on the current grid.
        Undo ??= new UndoStack(doc, 6_000_000);
        Undo.Doc = doc;
        GD.Print($"editor: {doc.Name} ({doc.BaseMission}), {doc.Tiles.TileCount} tiles" +
            $"{(doc.Modified ? ", edited" : "")}{(doc.NeedsSaveAs ? ", saving it asks for a new name" : "")}");
    }

    // Remember the session so the game can be switched away from and back into. The mission id is
    // kept too, it is what decides whether a switched world still holds the session.
    public static void Capture()
    {
        // With no document there is nothing to carry, and the previous capture is kept as it was.
        if (Doc == null) return;
        Samples = Doc.Snapshot();
        Look = Doc.Look;
        Modified = Doc.Modified;
        Mission = Doc.BaseMission.ToLowerInvariant();
    }
}
