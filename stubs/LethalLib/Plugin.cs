// Stand-in for the LethalLib plug-in: on its Awake it patches the game (with Harmony) so that registered shop
// items and unlockables reach the round (StartOfRound.Awake) and the terminal (Terminal.Awake).
using System;
using BepInEx;
using HarmonyLib;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.2")]
    public class Plugin : BaseUnityPlugin
    {
        private static bool _patched;

        private void Awake()
        {
            if (_patched) return;
            _patched = true;
            var harmony = new Harmony("evaisa.lethallib");

            void Postfix(Type target, Type patcher) => harmony.Patch(AccessTools.Method(target, "Awake"),
                postfix: new HarmonyMethod(AccessTools.Method(patcher, target.Name + "Awake")));

            Postfix(typeof(StartOfRound), typeof(Modules.Items));
            Postfix(typeof(StartOfRound), typeof(Modules.Unlockables));
            Postfix(typeof(Terminal), typeof(Modules.Items));
            Postfix(typeof(Terminal), typeof(Modules.Unlockables));
        }
    }
}
