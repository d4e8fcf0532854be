using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HazardPay;

/// <summary>
/// The art bundle shipped beside the plugin. Every lookup falls back to null (or the given
/// fallback) when the bundle or the asset is missing, so the items still build without art.
/// </summary>
internal static class Assets
{
    internal const string BundleFile = "HazardPay.bundle";

    private static AssetBundle _bundle;

    internal static bool HasBundle => _bundle != null;

    internal static void Load()
    {
        // Loaded once; a second call keeps the bundle already open.
        if (_bundle != null) return;
        var path = Path.Combine(Path.GetDirectoryName(typeof(Assets).Assembly.Location) ?? "", BundleFile);
        _bundle = File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
        if (_bundle != null) Plugin.Log.LogInfo($"HazardPay: art bundle loaded from {path}.");
        else Plugin.Log.LogWarning($"HazardPay: no art bundle at {path}; using placeholder meshes.");
    }

    internal static T Load<T>(string name) where T : Object =>
        _bundle != null && !string.IsNullOrEmpty(name) ? _bundle.LoadAsset<T>(name) : null;

    internal static string PrefabName(WeaponKind k) => "HP_" + k;

    internal static string PrefabName(AmmoKind k) => "HP_Ammo_" + k;

    internal static Sprite Icon(string name) => Load<Sprite>(name);

    internal static AudioClip Sound(string name, AudioClip fallback) => Load<AudioClip>(name) ?? fallback;

    /// <summary>
    /// The clips name1 to nameN from the bundle; the fallback (or none) when the bundle has none of them.
    /// </summary>
    internal static AudioClip[] Sounds(string name, int count, AudioClip[] fallback)
    {
        var found = new List<AudioClip>();
        for (int i = 1; i <= count; i++)
        {
            var clip = Load<AudioClip>(name + i);
            if (clip != null) found.Add(clip);
        }
        return found.Count > 0 ? found.ToArray() : fallback ?? new AudioClip[0];
    }

    private static readonly Dictionary<WeaponKind, Dictionary<string, AnimationClip>> Clips = new();

    /// <summary>
    /// The body clips for a weapon, keyed by the body clip each replaces: the bundle's clip
    /// "HP_Handgun_Body_Idle" replaces the body's "Idle" while the handgun is held.
    /// </summary>
    internal static Dictionary<string, AnimationClip> ClipsFor(WeaponKind k)
    {
        if (Clips.TryGetValue(k, out var clips)) return clips;
        // The bundle lists its assets in lower case, as Unity does, so the names match in any case.
        clips = new Dictionary<string, AnimationClip>(System.StringComparer.OrdinalIgnoreCase);
        var prefix = PrefabName(k) + "_Body_";
        if (_bundle != null)
            foreach (var asset in _bundle.GetAllAssetNames())
            {
                var name = Path.GetFileNameWithoutExtension(asset);
                if (!name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)) continue;
                var clip = _bundle.LoadAsset<AnimationClip>(name);
                if (clip != null) clips[name.Substring(prefix.Length)] = clip;
            }
        // Only a lookup made with the bundle open is kept, so one made before Load is made again.
        if (_bundle != null) Clips[k] = clips;
        return clips;
    }
}
