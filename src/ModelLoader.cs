/*
 * Turns OBJ, MTL and PNG files embedded as resources in the mod's assembly into meshes, materials
 * and sprites. Get reads an OBJ once per name: vertices fill one list, each usemtl opens a
 * triangle list paired with a material from models.mtl, and faces join the latest list. The result
 * is cached. Spawn shows a cached model on a new GameObject, and Icon makes a sprite from a PNG.
 * The material table is parsed on first use and then shared by every model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace VelreLix;

/// <summary>
/// The mod's models and icons, embedded in the DLL: OBJ meshes (each "usemtl" starts a sub-mesh) with
/// their materials from models.mtl, and PNG icons. Each model is loaded once.
/// </summary>
internal static class ModelLoader
{
    internal sealed class Model
    {
        public Mesh Mesh;
        public Material[] Materials;
    }

    private static readonly Dictionary<string, Model> s_models = new();
    private static Dictionary<string, Material> s_materials;

    public static Model Get(string name)
    {
        // A cached Model is returned as it is, so every spawn of a name shares one Mesh and one
        // Materials array.
        if (s_models.TryGetValue(name, out var model)) return model;
        var verts = new List<Vector3>();
        var subs = new List<List<int>>();
        var mats = new List<Material>();
        // OBJ indices start at 1, so "f 1 2 3 4" becomes triangles 0,1,2 and 0,2,3 in the last
        // sub-mesh. Faces must therefore come after a usemtl line.
        foreach (var p in Lines(name + ".obj"))
        {
            if (p[0] == "v") verts.Add(new Vector3(F(p[1]), F(p[2]), F(p[3])));
            else if (p[0] == "usemtl") { subs.Add(new List<int>()); mats.Add(Materials()[p[1]]); }
            else if (p[0] == "f")
                // A polygon becomes a fan of triangles; of "v/vt/vn" only the vertex index counts.
                for (var i = 2; i + 1 < p.Length; i++)
                    foreach (var c in new[] { p[1], p[i], p[i + 1] }) subs[^1].Add(int.Parse(c.Split('/')[0]) - 1);
        }
        // Sub-mesh i and Materials[i] both come from the i-th usemtl line, so they stay paired.
        var mesh = new Mesh { name = "TB_" + name, vertices = verts.ToArray(), subMeshCount = subs.Count };
        for (var i = 0; i < subs.Count; i++) mesh.SetTriangles(subs[i].ToArray(), i);
        return s_models[name] = new Model { Mesh = mesh, Materials = mats.ToArray() };
    }

    public static GameObject Spawn(string name, Transform parent, bool worldPositionStays)
    {
        var model = Get(name);
        var go = new GameObject("TB_" + name);
        go.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = model.Materials;
        go.transform.SetParent(parent, worldPositionStays);
        return go;
    }

    public static Sprite Icon(string name)
    {
        // The 2x2 size is only a starting value, which LoadImage replaces with the image's own.
        var tex = new Texture2D(2, 2);
        ImageConversion.LoadImage(tex, Bytes(name + ".png"));
        return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
    }

    /// <summary>The materials of models.mtl: colour from Kd; an emission (Ke) times SignBrightness.</summary>
    private static Dictionary<string, Material> Materials()
    {
        if (s_materials != null) return s_materials;
        s_materials = new Dictionary<string, Material>();
        Material m = null;
        foreach (var p in Lines("models.mtl"))
        {
            // Mats.Lit shares materials by name, so the Kd and Ke lines below change the very
            // material that Mats hands out under that name. A "newmtl x" line has no numbers, so
            // the material starts white.
            if (p[0] == "newmtl") s_materials[p[1]] = m = Mats.Lit(p[1], Rgb(p), 0.3f);
            else if (p[0] == "Kd") m.color = Rgb(p);
            else if (p[0] == "Ke")
            {
                m.EnableKeyword("_EMISSION");
                // The brightness setting is read only at the first parse, because the table is
                // cached afterwards.
                m.SetColor("_EmissionColor", Rgb(p) * TacoBellMod.Cfg.SignBrightness.Value);
            }
        }
        return s_materials;
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Color Rgb(string[] p) => p.Length > 3 ? new Color(F(p[1]), F(p[2]), F(p[3])) : new Color(1f, 1f, 1f);

    private static byte[] Bytes(string file)
    {
        using var s = typeof(ModelLoader).Assembly.GetManifestResourceStream(file) ?? throw new FileNotFoundException("No embedded " + file);
        var b = new MemoryStream();
        s.CopyTo(b);
        return b.ToArray();
    }

    /// <summary>The file's non-empty lines, split into words.</summary>
    private static IEnumerable<string[]> Lines(string file)
    {
        // Splitting words on any whitespace also drops a trailing carriage return, and blank lines
        // yield nothing.
        foreach (var line in Encoding.UTF8.GetString(Bytes(file)).Split('\n'))
            if (line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } p) yield return p;
    }
}
