// Stand-in for the NewShip plug-in itself: its BepInEx identity, so other plug-ins can see it is loaded.
using BepInEx;

namespace NewShip;

[BepInPlugin("daniel.lethalcompany.newship", "NewShip", "1.0.0")]
public class NewShipPlugin : BaseUnityPlugin
{
}
