// Stand-in for ModelReplacementAPI's plug-in itself: its BepInEx identity, so other plug-ins can see it is loaded.
using BepInEx;

namespace ModelReplacement;

[BepInPlugin("meow.ModelReplacementAPI", "ModelReplacementAPI", "2.4.0")]
public class ModelReplacementPlugin : BaseUnityPlugin
{
}
