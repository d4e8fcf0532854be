using System;
using System.Linq;
using HarmonyLib;

namespace HazardPay
{
    [HarmonyPatch]
    internal static class RegistryPatches
    {
        // The items are built once the game's NetworkManager exists; the menu's start is the other chance.
        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        [HarmonyPostfix]
        private static void GameNetworkManagerStart() => Build("GameNetworkManager.Start");

        /// <summary>
        /// Both postfixes share one guarded Build, so whichever Start runs first does the work.
        /// </summary>
        [HarmonyPatch(typeof(MenuManager), "Start")]
        [HarmonyPostfix]
        private static void MenuManagerStart() => Build("MenuManager.Start");

        private static void Build(string from)
        {
            // This runs before the Built check, so it is tried on every call. A failure here is
            // logged and does not stop the items from being built.
            try { GunRack.Register(); }
            catch (Exception e) { Plugin.Log.LogError($"HazardPay: registering the gun rack failed: {e}"); }
            if (Registry.Built) return;

            Plugin.Log.LogInfo($"HazardPay: building the items ({from}).");
            // An exception before Build finishes leaves Registry.Built false, so the next Start
            // tries again.
            try { Registry.Build(); }
            catch (Exception e) { Plugin.Log.LogError($"HazardPay: building the items failed: {e}"); }
        }

        /// <summary>
        /// Gives each item its store word and applies the current prices once the terminal is up.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "Start")]
        [HarmonyPostfix]
        private static void TerminalStart(Terminal __instance)
        {
            // A terminal without nodes or keywords is left alone, prices included.
            var kws = __instance?.terminalNodes?.allKeywords;
            if (kws == null) return;
            foreach (var kv in Registry.WeaponItems) Rename(kws, kv.Value, Catalog.Word(kv.Key));
            foreach (var kv in Registry.AmmoItems) Rename(kws, kv.Value, Catalog.Word(kv.Key));
            // Prices are applied after the renames.
            Registry.ApplyPrices(Settings.Current);
        }

        /// <summary>
        /// Renames the keyword made from <paramref name="item"/>'s name (lower case, spaces as dashes)
        /// to <paramref name="word"/>, unless another keyword already uses that word.
        /// </summary>
        private static void Rename(TerminalKeyword[] kws, Item item, string word)
        {
            if (item == null || string.IsNullOrEmpty(word)) return;
            // This is the form the keyword takes by default, for example "Arc Rail" becomes
            // "arc-rail".
            var made = item.itemName.ToLowerInvariant().Replace(" ", "-");
            if (made == word) return;
            // The word is left unclaimed if any keyword already holds it, including one renamed
            // earlier in this pass.
            if (kws.Any(k => k != null && k.word == word))
            {
                Plugin.Log.LogWarning($"HazardPay: another keyword already uses \"{word}\"; keeping \"{made}\".");
                return;
            }
            var hit = kws.FirstOrDefault(k => k != null && k.word == made);
            if (hit == null)
            {
                Plugin.Log.LogWarning($"HazardPay: store keyword \"{made}\" not found.");
                return;
            }
            hit.word = word;
            Plugin.Log.LogInfo($"HazardPay: store word \"{made}\" -> \"{word}\".");
        }
    }
}
