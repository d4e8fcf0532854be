// Stand-in for UnityEngine.AssetBundle. The stand-in bundle is a plain text file, one asset a line,
// "Type Name" ('#' starts a comment). Each asset is a blank placeholder built on load: a GameObject
// prefab (outside the scene; "GameObject Name Comp1 Comp2..." also gives it those components, and
// "BoxCollider=cx,cy,cz/sx,sy,sz" a box with that center and size), or any other UnityEngine.Object
// type of that name, named Name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace UnityEngine;

/// <summary>
/// LoadFromFile parses the text file into placeholder assets held by the bundle. Every lookup and
/// unload goes through that list and through the static list of loaded bundles, which refuses a
/// second bundle with the same full path until Unload removes it. Lookups match the file-name part
/// of the requested name without regard to case. A Component type also finds that component on a
/// GameObject asset of the name.
/// </summary>
public class AssetBundle : Object
{
    private static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();

    private readonly string m_Path;
    private readonly List<Object> m_Assets = new List<Object>();

    private AssetBundle(string path)
    {
        m_Path = Path.GetFullPath(path);
        name = Path.GetFileName(path);
    }

    public static AssetBundle LoadFromFile(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Debug.LogError("Unable to open archive file: " + path);
            return null;
        }
        string full = Path.GetFullPath(path);
        if (s_Loaded.Any(b => b.m_Path == full))
        {
            Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
            return null;
        }

        var bundle = new AssetBundle(path);
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            Object asset = MakeAsset(parts[0], parts[1], parts.Skip(2));
            if (asset != null) bundle.m_Assets.Add(asset);
            else Debug.LogWarning("AssetBundle " + bundle.name + ": unknown asset type '" + parts[0] + "'.");
        }
        s_Loaded.Add(bundle);
        return bundle;
    }

    private static Object MakeAsset(string typeName, string assetName, IEnumerable<string> componentNames)
    {
        if (typeName == "GameObject")
        {
            var go = new GameObject(assetName);
            go.m_IsAsset = true;
            foreach (string entry in componentNames)
            {
                string[] spec = entry.Split('=');
                string componentName = spec[0];
                Type componentType = FindType(componentName);
                if (componentType == null || !typeof(Component).IsAssignableFrom(componentType))
                {
                    Debug.LogWarning("AssetBundle: unknown component '" + componentName + "' on " + assetName + ".");
                    continue;
                }
                Component component = go.AddComponent(componentType);
                if (spec.Length > 1 && component is BoxCollider box)
                {
                    float[] v = spec[1].Split(',', '/').Select(f => float.Parse(f, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    box.center = new Vector3(v[0], v[1], v[2]);
                    box.size = new Vector3(v[3], v[4], v[5]);
                }
            }
            return go;
        }
        Type type = FindType(typeName);
        if (type == null) return null;
        Object asset;
        if (typeof(ScriptableObject).IsAssignableFrom(type)) asset = ScriptableObject.CreateInstance(type);
        else if (type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                                     | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            asset = (Object)Activator.CreateInstance(type, true);
        else asset = (Object)FormatterServices.GetUninitializedObject(type);
        asset.name = assetName;
        return asset;
    }

    private static Type FindType(string typeName)
    {
        Type found = null;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (Type t in types)
            {
                if (t.Name != typeName || !typeof(Object).IsAssignableFrom(t) || t.IsAbstract) continue;
                if (t.Namespace == "UnityEngine") return t;
                if (found == null && t.Namespace != null && t.Namespace.StartsWith("UnityEngine")) found = t;
            }
        }
        return found;
    }

    // "HP_GunRack", "hp_gunrack" and "assets/x/HP_GunRack.prefab" all name the same asset.
    private static string PlainName(string name) => Path.GetFileNameWithoutExtension(name ?? "");

    private Object Find(string assetName, Type type)
    {
        string plain = PlainName(assetName);
        foreach (Object asset in m_Assets)
        {
            if (asset.m_Destroyed || !string.Equals(asset.name, plain, StringComparison.OrdinalIgnoreCase)) continue;
            if (type.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(type))
            {
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
        }
        return null;
    }

    /// <summary>
    /// Unity throws for a null or empty name or a null type; here a null type searches for any
    /// Object, and a null name is searched as an empty one.
    /// </summary>
    public Object LoadAsset(string name, Type type) => Find(name, type ?? typeof(Object));

    public T LoadAsset<T>(string name) where T : Object => (T)Find(name, typeof(T));

    public bool Contains(string name) => Find(name, typeof(Object)) != null;

    // As Unity lists them: lower-case asset paths with an extension by type.
    public string[] GetAllAssetNames() =>
        m_Assets.Where(a => !a.m_Destroyed).Select(a => "assets/" + a.name.ToLowerInvariant() + Extension(a)).ToArray();

    private static string Extension(Object asset) => asset.GetType().Name switch
    {
        "GameObject" => ".prefab",
        "AudioClip" => ".wav",
        "AnimationClip" => ".anim",
        "Sprite" or "Texture2D" => ".png",
        "Material" => ".mat",
        _ => ".asset",
    };

    public void Unload(bool unloadAllLoadedObjects)
    {
        if (unloadAllLoadedObjects)
        {
            foreach (Object asset in m_Assets) Engine.DestroyNow(asset);
        }
        m_Assets.Clear();
        s_Loaded.Remove(this);
        m_Destroyed = true;
    }

    internal static void UnloadAll()
    {
        foreach (AssetBundle bundle in s_Loaded.ToArray()) bundle.Unload(true);
        s_Loaded.Clear();
    }
}
