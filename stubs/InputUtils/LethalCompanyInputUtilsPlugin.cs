// Stand-in for the LethalCompany InputUtils plug-in itself, so the loader can load it and others can depend on it.
using BepInEx;

namespace LethalCompanyInputUtils;

[BepInPlugin("com.rune580.LethalCompanyInputUtils", "LethalCompanyInputUtils", "0.7.7")]
public class LethalCompanyInputUtilsPlugin : BaseUnityPlugin
{
}
