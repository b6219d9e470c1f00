using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace VelreLix;

/// <summary>The mod's materials: one lit material per name, tinted copies, and colours from hex.</summary>
internal static class Mats
{
    private static readonly Dictionary<string, Material> s_lit = new();

    /// <summary>The same material for the same name, so a slot already painted compares equal.</summary>
    public static Material Lit(string name, Color color, float smooth)
    {
        if (s_lit.TryGetValue(name, out var m) && m != null) return m;
        m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "TB_" + name, color = color };
        m.SetFloat("_Smoothness", smooth);
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return s_lit[name] = m;
    }

    public static Material Tinted(Material material, Color tint) => new(material) { color = material.color * tint };

    /// <summary>"RRGGBB" as a colour.</summary>
    public static Color Hex(string rgb) => new(Channel(rgb, 0), Channel(rgb, 2), Channel(rgb, 4));

    private static float Channel(string rgb, int at) => int.Parse(rgb.AsSpan(at, 2), NumberStyles.HexNumber) / 255f;
}
