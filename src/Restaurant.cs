/*
 * Each frame, Tick looks for the business object by hierarchy path until it exists, then Build
 * runs once against it. Build creates a separate world root, and every spawned model, collider and
 * order counter is parented to that root. Restyle walks every mesh renderer under the business and
 * sorts each one by its path relative to the business. Each renderer is then hidden, left alone,
 * or given replacement materials chosen by the base names of its current materials. _swapped and
 * _hidden count these changes for the closing log line.
 */
using System;
using UnityEngine;

namespace VelreLix;

/// <summary>
/// Turns "Taco Ticklers" into a Taco Bell. It repaints the prebuilt building
/// and hides its old signs, pole, rack and television. It spawns the facade,
/// pylon and menu board models, plus the interior, kitchen and booths when the
/// retro dining room is on. It adds colliders for those models and puts an
/// order counter on each register.
///
/// The build runs once for each business object it finds (the pointer guard).
/// </summary>
internal sealed class Restaurant
{
    private const string BusinessPath = "@Businesses/Taco Ticklers";

    /// <summary>
    /// This is the root of everything that was built. Unity's overloaded null check makes it
    /// compare as null again once Unity destroys it, and only then can Tick build again.
    /// </summary>
    private GameObject _world;
    /// <summary>
    /// This holds the native pointer of the business object last built on. It keeps the build from
    /// running a second time on that same object until OnSceneChange clears it.
    /// </summary>
    private IntPtr _business;
    private int _swapped, _hidden;

    /// <summary>
    /// The remembered pointer is forgotten only when the world root is already gone. If the root
    /// still exists, Tick keeps returning early and nothing is rebuilt.
    /// </summary>
    public void OnSceneChange()
    {
        if (_world == null) _business = IntPtr.Zero;
    }

    public void Tick()
    {
        if (_world != null) return;
        var found = GameObject.Find(BusinessPath);
        // The business is missing while its scene is still loading. A pointer equal to _business
        // means this exact object was already built on, even if that build failed.
        if (found == null || found.Pointer == _business) return;
        _business = found.Pointer;
        // _business is set before Build runs, so a build that throws is logged with the full
        // exception and not retried on the same object.
        try { Build(found); }
        catch (Exception ex) { TacoBellMod.Log.Error("Building the Taco Bell failed: " + ex); }
    }

    private void Build(GameObject business)
    {
        _world = new GameObject("VelreLix_World");
        _swapped = _hidden = 0;
        var cfg = TacoBellMod.Cfg;

        // When Restyle is off, only the order counters below are added.
        if (cfg.Restyle.Value)
        {
            var retro = cfg.RetroDiningRoom.Value;
            Restyle(business.transform, retro);
            var root = _world.transform;
            ModelLoader.Spawn("tb_facade", root, true);
            ModelLoader.Spawn("tb_pylon", root, true);
            ModelLoader.Spawn("tb_menuboard", root, false);
            if (retro)
            {
                ModelLoader.Spawn("tb_interior", root, false);
                ModelLoader.Spawn("tb_kitchen", root, true);
            }
            // Without the retro room, only colliders centred above 3 or at z below 60 are kept.
            // Checked against Solids, the first entry passes (y 3.8) and the second passes (z
            // 58.51). The other four have y at most 0.93 and z of 72.8 or more, so they are
            // dropped.
            foreach (var (c, s) in Solids)
                if (retro || c.y > 3f || c.z < 60f) AddBox(root, "TB_Solid", c, s);
        }
        // Counters go on the fixed Registers positions whether or not restyling is on.
        foreach (var r in Registers) OrderCounter.Attach(_world.transform, r);
        TacoBellMod.Log.Msg($"Taco Ticklers is now a Taco Bell ({_swapped} surfaces repainted, {_hidden} old pieces hidden). " +
            "Order a Crunchy Taco at the registers.");
    }

    /// <summary>
    /// The position is set in world space after parenting. The root is a fresh object at the origin
    /// with no rotation, so the box is axis-aligned.
    /// </summary>
    private static void AddBox(Transform root, string name, Vector3 center, Vector3 size)
    {
        var o = new GameObject(name);
        o.transform.SetParent(root, false);
        o.transform.position = center;
        o.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>
    /// This joins names from t up to, but not including, root. A renderer at
    /// business/fastfoodrestaurant/Sign/Quad gives "fastfoodrestaurant/Sign/Quad". If root is not
    /// an ancestor, the walk runs to the top of the scene.
    /// </summary>
    private static string RelPath(Transform t, Transform root)
    {
        var b = new System.Text.StringBuilder(t.name);
        for (var p = t.parent; p != null && p != root; p = p.parent) b.Insert(0, p.name + "/");
        return b.ToString();
    }

    /// <summary>
    /// This cuts " (Instance)" and everything after it, so a cloned material matches the same paint
    /// case as its source. Null gives "", which no paint case matches.
    /// </summary>
    private static string BaseName(Material m)
    {
        if (m == null) return "";
        var n = m.name;
        var i = n.IndexOf(" (Instance)", StringComparison.Ordinal);
        return i < 0 ? n : n[..i];
    }

    // ---------- restyling the outside (and, when allowed, the inside) ----------

    private void Restyle(Transform business, bool inside)
    {
        // Inactive children are included, so pieces that are switched off are hidden or repainted
        // too.
        foreach (var mr in business.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (mr == null) continue;
            var p = RelPath(mr.transform, business).Split('/');
            Func<string, Material> paint = null;
            var hide = false;

            // Only renderers at least one level below "fastfoodrestaurant" are sorted here. p[1]
            // names the part group and p[2], when present, the piece inside it.
            if (p[0] == "fastfoodrestaurant" && p.Length >= 2)
            {
                var kind = p[1];
                var leaf = p.Length > 2 ? p[2] : null;
                // The branches are tried in order and the first match wins. For example, a Rack
                // renderer is hidden even if it also holds a billboard material.
                if (kind == "Sign" || kind == "Pole") hide = true;                       // sign panels, pole
                else if (leaf == "Quad" && HasMaterial(mr, "billboard")) hide = true;     // billboard faces
                else if (kind == "Rack") hide = true;                                     // rack
                else if (kind.StartsWith("SideRoof")) paint = m =>                        // side roofs
                    m == "fast food door mat" ? Lit("Awning", Purple, 0.25f) : null;
                else if (kind.StartsWith("Column") || kind.StartsWith("SideColumn")) paint = ColumnPaint;
                else if ((leaf != null && (leaf.StartsWith("BigWindow") || leaf.StartsWith("SmallWindow")))
                         || kind.StartsWith("BigWindow") || kind.StartsWith("SmallWindow"))
                    paint = m => m == "fast food door mat" ? Lit("Frames", Black, 0.5f) : null; // window frames
                else if (leaf == null && (kind.StartsWith("DoorWall") || kind == "WindowWall" || kind.StartsWith("BlankWall") || kind == "RearWall"))
                    paint = m => WallPaint(m, inside);
                else if (leaf == null && kind == "InnerWalls" && inside)
                    paint = m => m == "wood washed yellow" ? Lit("InsideWall", InsideWhite, 0.15f)
                        : m == "brick reddish salmon" ? Lit("Base", Base, 0.2f)
                        : m == "concrete_browngrey light" ? Lit("Trim", Purple, 0.2f) : null;
                else if (leaf == null && kind == "Bench")
                    paint = m => m == "brick reddish salmon" ? Lit("Counter", Purple, 0.35f)
                        : m == "fast food door mat" ? Lit("CounterTop", Black, 0.6f) : null;
                else if (leaf == null && kind == "Foundation" && inside)
                {
                    // The tile is looked up among this renderer's own materials, so the tint
                    // starts from the original. If the renderer has no such material, that slot
                    // stays unchanged.
                    var tile = FindMaterial(mr, "small tile dirty white");
                    paint = m => m == "small tile dirty white" && tile != null ? Mats.Tinted(tile, TileTint)
                        : m == "wood planks light brown mat" ? Lit("QuarryTile", QuarryTint, 0.25f) : null;
                }
            }
            else if (p[0].StartsWith("TV")) hide = true;                                 // the store's own television
            else if (inside && p[0].StartsWith("Fast Food Booth")) hide = true;          // the store's own dining booths

            if (hide)
            {
                // Only renderers that were still enabled are counted, so already hidden pieces do
                // not raise _hidden.
                if (mr.enabled) { mr.enabled = false; _hidden++; }
                continue;
            }
            if (paint == null) continue;

            // The sharedMaterials getter returns a copy of the array, so edits to mats only take
            // effect when it is assigned back below.
            var mats = mr.sharedMaterials;
            var changed = false;
            for (var i = 0; i < mats.Length; i++)
            {
                var m = paint(BaseName(mats[i]));
                // A null mapping, or one equal to the current material, leaves that slot
                // untouched.
                if (m == null || m == mats[i]) continue;
                mats[i] = m;
                changed = true;
            }
            // A renderer counts once in _swapped, however many of its slots changed.
            if (changed) { mr.sharedMaterials = mats; _swapped++; }
        }
        // Booth models are spawned under each direct child booth whose own renderers were hidden
        // in the loop above.
        if (inside)
            foreach (var tr in business.GetComponentsInChildren<Transform>(true))
                if (tr.parent == business && tr.name.StartsWith("Fast Food Booth"))
                    ModelLoader.Spawn("tb_booth", tr, true);

        // force the most detailed LOD on every group of the restaurant building
        foreach (var lg in business.GetComponentsInChildren<LODGroup>(true))
            if (lg != null && RelPath(lg.transform, business).StartsWith("fastfoodrestaurant"))
                try { lg.ForceLOD(0); } catch { }
    }

    /// <summary>
    /// Two source materials become the pillar paint and the light concrete becomes trim. Anything
    /// else maps to null and is left as is.
    /// </summary>
    private static Material ColumnPaint(string m) => m switch
    {
        "brick reddish salmon" => Lit("Pillar", Purple, 0.2f),
        "fast food door mat" or "concrete_grey7" => Lit("Pillar", Purple, 0.2f),
        "concrete_browngrey light" => Lit("Trim", Purple, 0.2f),
        _ => null,
    };

    /// <summary>
    /// The wood interior wall material is repainted only when the inside is allowed. Without it,
    /// the case falls through to null.
    /// </summary>
    private static Material WallPaint(string m, bool inside) => m switch
    {
        "concrete washed yellow" => Lit("Stucco", Stucco, 0.1f),
        "concrete_browngrey light" => Lit("Trim", Purple, 0.2f),
        "brick reddish salmon" => Lit("Base", Base, 0.2f),
        "wood washed yellow" when inside => Lit("InsideWall", InsideWhite, 0.15f),
        _ => null,
    };

    // ---------- material helpers ----------

    private static Material Lit(string name, Color c, float smooth) => Mats.Lit(name, c, smooth);

    /// <summary>
    /// This matches a substring of the raw name, so instance copies are found as well.
    /// </summary>
    private static bool HasMaterial(Renderer r, string contains)
    {
        foreach (var m in r.sharedMaterials) if (m != null && m.name.Contains(contains)) return true;
        return false;
    }

    /// <summary>
    /// Base names are compared exactly, and the first match is returned.
    /// </summary>
    private static Material FindMaterial(Renderer r, string baseName)
    {
        foreach (var m in r.sharedMaterials) if (BaseName(m) == baseName) return m;
        return null;
    }

    // ---------- palette ----------

    private static readonly Color Stucco = Mats.Hex("EDEBE6");
    private static readonly Color Purple = Mats.Hex("3D2B78");
    private static readonly Color Base = Mats.Hex("2E2638");
    private static readonly Color Black = Mats.Hex("1C1C1F");
    private static readonly Color InsideWhite = Mats.Hex("F3F0EA");
    /// <summary>
    /// TileTint is applied to the existing tile material through Mats.Tinted instead of a newly lit
    /// material.
    /// </summary>
    private static readonly Color TileTint = Mats.Hex("C4A0A6");      // mauve
    private static readonly Color QuarryTint = Mats.Hex("A8584C");    // terracotta

    // ---------- the order counters on the registers ----------

    private static readonly Vector3[] Registers =
    {
        new(-32.4f, 1.2f, 73.8f), new(-30.7f, 1.2f, 73.9f), new(-28.9f, 1.2f, 73.9f),
    };

    // colliders for the added models: centre and size
    private static readonly (Vector3 Center, Vector3 Size)[] Solids =
    {
        (new(-35.23f, 3.8f, 64.49f), new(2f, 7.4f, 2f)),
        (new(-27.47f, 0.27f, 58.51f), new(0.64f, 0.55f, 0.64f)),
        (new(-34.98f, 0.93f, 72.8f), new(0.6f, 1.65f, 1f)),
        (new(-26.125f, 0.6f, 79.65f), new(0.75f, 1f, 6.5f)),
        (new(-30.225f, 0.7f, 79.9f), new(0.75f, 1.2f, 1.4f)),
        (new(-28.8f, 0.5f, 76.45f), new(1.6f, 0.8f, 0.7f)),
    };
}
