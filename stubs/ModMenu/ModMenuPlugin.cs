// Stand-in for the ModMenu plug-in itself: its BepInEx identity, so other plug-ins can see it is loaded.
using BepInEx;

namespace ModMenu;

[BepInPlugin("daniel.lethalcompany.modmenu", "ModMenu", "1.0.0")]
public class ModMenuPlugin : BaseUnityPlugin
{
}
