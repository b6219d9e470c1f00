using System;
using UnityEngine;

namespace VelreLix;

/// <summary>The ding at the register and the crunch of a bite: clips made in code once, played on one persistent source.</summary>
internal static class Sfx
{
    private const int Rate = 22050;
    private static AudioSource s_source;
    private static AudioClip s_ding, s_crunch;

    public static void Ding() => Play(s_ding ??= Clip("TB_Ding", 0.35f, (t, _) => Mathf.Sin(2f * Mathf.PI * 1320f * t)));

    public static void Crunch() => Play(s_crunch ??= Clip("TB_Crunch", 0.12f, (_, r) => (float)r.NextDouble() * 2f - 1f));

    /// <summary>A mono clip of the wave, fading out to silence.</summary>
    private static AudioClip Clip(string name, float seconds, Func<float, System.Random, float> wave)
    {
        var n = (int)(Rate * seconds);
        var data = new float[n];
        var rng = new System.Random(7);
        for (var i = 0; i < n; i++) data[i] = 0.5f * wave(i / (float)Rate, rng) * (1f - i / (float)n);
        var clip = AudioClip.Create(name, n, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static void Play(AudioClip clip)
    {
        if (s_source == null)
        {
            var go = new GameObject("VelreLix_Sfx");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_source = go.AddComponent<AudioSource>();
        }
        s_source.PlayOneShot(clip);
    }
}
