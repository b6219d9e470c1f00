// Stand-in for the MelonLoader mod loader: the mod base class, its logger, preferences kept in
// UserData/MelonPreferences.cfg (TOML), coroutines, and the loader's own part: loading a mod from its
// assembly and passing on scene loads and frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Tomlet;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public readonly string Name, Version, Author;

        public MelonInfoAttribute(Type type, string name, string version, string author)
            => (SystemType, Name, Version, Author) = (type, name, version, author);
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Msg("[WARNING] " + text);
            public void Error(string text) => Msg("[ERROR] " + text);
        }
    }

    public static class MelonPreferences
    {
        public const string FilePath = "UserData/MelonPreferences.cfg";
        internal static readonly List<Action> s_loads = new();

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName) => new(identifier);

        /// <summary>Reads every entry again from the file; an entry the file lacks takes its default.</summary>
        public static void Load() => s_loads.ForEach(load => load());

        internal static string Read(string category, string key)
        {
            if (!File.Exists(FilePath)) return null;
            var doc = TomlParser.ParseFile(FilePath);
            if (!doc.ContainsKey(category) || !doc.GetSubTable(category).ContainsKey(key)) return null;
            return doc.GetSubTable(category).GetValue(key).StringValue;
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly string _id;
        internal MelonPreferences_Category(string id) => _id = id;

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName, string description)
        {
            var e = new MelonPreferences_Entry<T>();
            Action load = () => e.Value = MelonPreferences.Read(_id, identifier) is { } s
                ? (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            load();
            MelonPreferences.s_loads.Add(load);
            return e;
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value;
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> s_running = new();

        /// <summary>Runs the first step at once; the rest, one step a frame.</summary>
        public static object Start(IEnumerator routine)
        {
            if (routine.MoveNext()) s_running.Add(routine);
            return routine;
        }

        internal static void Step()
        {
            foreach (var r in s_running.ToArray()) if (!r.MoveNext()) s_running.Remove(r);
        }
    }

    /// <summary>The loader's part: finds the mod through its MelonInfo, starts it and passes on scenes and frames.</summary>
    public static class Loader
    {
        private static readonly List<MelonMod> s_mods = new();

        static Loader() => SceneManager.sceneLoaded += (index, name) =>
        {
            foreach (var m in s_mods) m.OnSceneWasLoaded(index, name);
            foreach (var m in s_mods) m.OnSceneWasInitialized(index, name);
        };

        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Console.WriteLine($"Loading {info.Name} v{info.Version} by {info.Author}");
            new HarmonyLib.Harmony(info.Name).PatchAll(assembly);
            s_mods.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>One frame: each mod's OnUpdate, then a step of each coroutine.</summary>
        public static void Update()
        {
            foreach (var m in s_mods) m.OnUpdate();
            MelonCoroutines.Step();
        }
    }
}
