/*
 * Turns vanilla items found in the NetworkManager's prefab list into templates for the mod's
 * weapons and ammo boxes. Build picks a template per kind. For each kind, MakeObject makes a
 * hidden networked object with a cloned Item, SetupWeapon or SetupAmmo sets its stats, component
 * and model, Finish adds the collider, and the object is added as a network prefab. The results
 * fill the static item and prefab dictionaries that RegisterShop, ApplyPrices and Spawn read
 * afterwards. Build needs NetworkManager.Singleton to exist and runs to the end only once per
 * session.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

namespace HazardPay
{
    /// <summary>
    /// Builds the weapon and ammo items and their prefabs once the game has a NetworkManager, and lists
    /// them in the store. Built once per session.
    /// </summary>
    internal static class Registry
    {
        internal const float HandgunScale = 1.5f;

        internal static AudioMixerGroup Mixer { get; private set; }

        /// <summary>
        /// Set only after both build loops finish, so a call that returns early for a missing
        /// NetworkManager can be retried later.
        /// </summary>
        internal static bool Built { get; private set; }

        internal static void Build()
        {
        if (Built) return;
            var nm = NetworkManager.Singleton;
            if (nm == null) { Plugin.Log.LogError("HazardPay: no NetworkManager at GameNetworkManager.Start."); return; }

            // The base objects are reused from items already in the game; as a last resort anything
            // one-handed is close enough.
            var all = nm.NetworkConfig.Prefabs.Prefabs.Select(
                    p => p.Prefab != null ? p.Prefab.GetComponent<GrabbableObject>() : null)
                .Where(g => g != null && g.itemProperties != null).ToList();
            // Each pick is the first prefab of that vanilla type and is null when the game has
            // none.
            var shovel  = all.OfType<Shovel>().FirstOrDefault();
            var shotgun = all.OfType<ShotgunItem>().FirstOrDefault();
            var gunAmmo = all.OfType<GunAmmo>().FirstOrDefault();
            // Tries the names in order and returns the first one some item matches exactly; with
            // no Pro-flashlight but a Flashlight present, the Flashlight is returned.
            GrabbableObject Named(params string[] names) => names
                .Select(n => all.FirstOrDefault(g => g.itemProperties.itemName == n)).FirstOrDefault(g => g != null);
            var light = Named("Pro-flashlight", "Flashlight", "Walkie-talkie")
                ?? all.FirstOrDefault(g => !g.itemProperties.twoHanded);

            // The sounds are taken from the vanilla shovel and shotgun.
            Sounds.FromVanilla(shovel, shotgun);
            var src = shotgun != null ? shotgun.GetComponent<AudioSource>() : null;
            Mixer = src != null ? src.outputAudioMixerGroup : null;

            // Children made under this inactive object stay inactive, so the prefab objects do not
            // run as live scene objects; HideAndDontSave keeps it out of the hierarchy and saved
            // scenes, and DontDestroyOnLoad keeps it through scene changes.
            _container = new GameObject("HazardPay.Prefabs");
            _container.SetActive(false);
            _container.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(_container);

            foreach (var k in Catalog.Weapons)
            {
                // The bat prefers the shovel, the handgun always uses the light item, and the long
                // guns prefer the shotgun; with no shotgun loaded, for example, the sniper is
                // built on the light item.
                var bound = k == WeaponKind.Bat ? shovel ?? light
                    : k == WeaponKind.Handgun ? light
                    : shotgun ?? light;
                // A kind with no base is skipped, so it gets no prefab, item or store entry.
                if (bound == null) { Plugin.Log.LogError($"HazardPay: no vanilla item to base the {k} on."); continue; }

                var go = MakeObject(Assets.PrefabName(k), bound, out var item);
                if (go == null) continue;
                SetupWeapon(k, go, item, bound);
                WeaponPrefabs[k] = go; WeaponItems[k] = item;
                nm.AddNetworkPrefab(go);
            }

            foreach (var k in Catalog.Ammo)
            {
                // Every ammo kind is based on the vanilla ammo item, falling back to the light
                // item; with neither, the kind is skipped without a log line.
                var bound = gunAmmo ?? light;
                if (bound == null) continue;
                var go = MakeObject(Assets.PrefabName(k), bound, out var item);
                if (go == null) continue;
                SetupAmmo(k, go, item);
                AmmoPrefabs[k] = go; AmmoItems[k] = item;
                nm.AddNetworkPrefab(go);
            }

            Built = true;
            RegisterShop();
            Plugin.Log.LogInfo($"HazardPay: built {WeaponItems.Count} weapon(s) and {AmmoItems.Count} ammo box(es)"
                             + $" ({(Assets.HasBundle ? "art bundle" : "placeholder meshes")}).");
        }

        /// <summary>
        /// Creates the bare prefab under the hidden container, which must already exist, copying
        /// the template's layer and tag, and hands back through item a clone of the template's Item
        /// with its value, scrap and variant fields reset.
        /// </summary>
        private static GameObject MakeObject(string name, GrabbableObject template, out Item item)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_container.transform, false);
            go.layer = template.gameObject.layer;
            go.tag = template.gameObject.tag;

            // A fixed hash of the name gives the prefab the same network id on every client.
            var ni = go.AddComponent<NetworkObject>();
            // GlobalObjectIdHash is set through reflection; the hashed string is the plugin GUID
            // plus the prefab name, so different prefab names give different ids unless their
            // hashes collide.
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")
                .SetValue(ni, StableHash(PluginInfo.Guid + "." + name));

            // The item's own AudioSource takes the template's settings, heard at least 40 units away.
            var ta = template.GetComponent<AudioSource>();
            var sa = go.AddComponent<AudioSource>();
            sa.playOnAwake = false;
            if (ta != null)
            {
                sa.outputAudioMixerGroup = ta.outputAudioMixerGroup;
                sa.spatialBlend  = ta.spatialBlend;
                sa.rolloffMode   = ta.rolloffMode;
                sa.minDistance   = ta.minDistance;
                // A template maxDistance of 25, for example, becomes 40, while 60 stays 60.
                sa.maxDistance   = Mathf.Max(ta.maxDistance, 40f);
                sa.dopplerLevel  = ta.dopplerLevel;
                sa.volume = ta.volume;
                // A custom rolloff curve is not carried by rolloffMode alone, so the curve itself
                // is copied.
                if (ta.rolloffMode == AudioRolloffMode.Custom)
                    sa.SetCustomCurve(AudioSourceCurveType.CustomRolloff, ta.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }

            var scan = template.GetComponentInChildren<ScanNodeProperties>(true);
            if (scan != null)
            {
                // The template's scan node is cloned under the new object, moved to its origin and
                // zeroed; Scan fills in its header and subtext later.
                var copy = Object.Instantiate(scan.gameObject, go.transform, false).GetComponent<ScanNodeProperties>();
                copy.transform.localPosition = Vector3.zero;
                copy.scrapValue = 0;
                copy.nodeType = 0;
            }

            // Instantiate clones the ScriptableObject, so the edits below go to the copy and not
            // to the template's own Item.
            item = Object.Instantiate(template.itemProperties);
            item.name = name + "Item";
            item.spawnPrefab = go;
            item.isScrap = false;
            item.minValue = item.maxValue = 0;
            item.highestSalePercentage = 80;
            item.requiresBattery = false;
            item.isConductiveMetal = false;
            item.syncUseFunction = false;
            item.saveItemVariable = true;
            item.canBeGrabbedBeforeGameStart = true;
            item.itemIsTrigger = false;
            item.automaticallySetUsingPower = false;
            item.meshVariants = new Mesh[0];
            item.materialVariants = new Material[0];
            item.spawnPositionTypes = new List<ItemGroup>();
            var icon = Assets.Icon(name);
            if (icon != null) item.itemIcon = icon;

            return go;
        }

        private static void SetupWeapon(WeaponKind k, GameObject go, Item item, GrabbableObject template)
        {
            item.itemName = Catalog.Name(k);
            item.creditsWorth = Plugin.WeaponPrice[k].Value;
            item.weight = Catalog.Weight(k);
            item.isDefensiveWeapon = true;

            HazardItem comp;
            // The bat is one-handed in the inventory but uses the two-handed animation and a held
            // use button.
            if (k == WeaponKind.Bat)
            {
                item.twoHanded = false;
                item.twoHandedAnimation = true;
                item.holdButtonUse = true;
                item.isConductiveMetal = true;
                comp = go.AddComponent<BatItem>();
            }
            else if (k == WeaponKind.Handgun)
            {
                item.twoHanded = false;
                item.twoHandedAnimation = false;
                item.holdButtonUse = false;
                comp = go.AddComponent<PistolItem>();
            }
            else
            {
                // Of the long guns only the railgun is two-handed, held to use and
                // battery-powered; the pump and sniper are one-handed with the two-handed
                // animation.
                var twoHanded = k == WeaponKind.Railgun;
                item.twoHanded = twoHanded;
                item.twoHandedAnimation = true;
                item.holdButtonUse = twoHanded;
                item.isConductiveMetal = true;
                item.requiresBattery = twoHanded;
                item.batteryUsage = 1f;
                item.itemIsTrigger = false;
                comp = k == WeaponKind.Pump ? (HazardItem)go.AddComponent<PumpItem>()
                     : k == WeaponKind.Sniper ? (HazardItem)go.AddComponent<SniperItem>()
                     : go.AddComponent<RailgunItem>();
            }

            var model = Model(Assets.PrefabName(k), go, () => Placeholder.Weapon(k, template));
            var size = ColliderSize(k);
            var centre = Vector3.zero;
            if (k == WeaponKind.Pump || k == WeaponKind.Sniper || k == WeaponKind.Railgun)
            {
                // The long guns roll onto their side and are pivoted on the vanilla trigger mark.
                var up = Vector3.zero;
                if (k == WeaponKind.Railgun)
                {
                    // The railgun's grip is moved onto the sniper's grip spot.
                    var grip = FindChild(model.transform, "GripR");
                    // The grip position is read in the model's own frame, and this offset moves it
                    // onto SniperGripR; without a GripR child the offset stays zero.
                    if (grip != null)
                        up = SniperGripR - model.transform.InverseTransformPoint(grip.position);
                }
                model.transform.localRotation = LongGunRoll;
                // The offset is rotated by the same roll as the model before it is added to the
                // trigger mark.
                model.transform.localPosition = VanillaTrigger + LongGunRoll * up;
                var centreOffset = LongGunBoundsCentre(k); 
                // For the pump, the centre offset (0, -0.048, 0.194) rolled becomes (-0.048, 0,
                // 0.194), and added to the trigger mark it gives a collider centre of (0.014,
                // 0.057, 0.044).
                centre = model.transform.localPosition + LongGunRoll * centreOffset;
                // The roll swaps the model's X and Y extents, so the pump's (0.08, 0.20, 1.00)
                // becomes (0.20, 0.08, 1.00).
                size = new Vector3(size.y, size.x, size.z);
            }
            else if (k == WeaponKind.Handgun)
            {
                model.transform.localRotation = HandgunTurn;
                model.transform.localScale = Vector3.one * HandgunScale;
                model.transform.localPosition = HandgunSeat;
                centre = HandgunSeat;
                // The turn maps the model's X, Y, Z onto the item's Z, X, Y, so the size is
                // permuted and scaled: (0.06, 0.16, 0.24) becomes (0.24, 0.36, 0.09).
                size = new Vector3(size.y, size.z, size.x) * HandgunScale;
            }

            Scan(go, Catalog.Name(k), ScanText(k));
            Finish(go, comp, item, model, size, centre);
        }

        private static string ScanText(WeaponKind k) => k switch
        {
            WeaponKind.Bat     => "Aluminium. Wind it up.",
            WeaponKind.Handgun => "Company sidearm.",
            WeaponKind.Pump    => "Riot pump.",
            WeaponKind.Sniper  => "Bolt action.",
            WeaponKind.Railgun => "Arc rail. Charge it.",
            _                  => "",
        };

        /// <summary>
        /// These sizes are in the model's own frame before any turn; the last arm covers the
        /// railgun and any other kind.
        /// </summary>
        private static Vector3 ColliderSize(WeaponKind k) => k switch
        {
            WeaponKind.Bat     => new Vector3(0.12f, 0.12f, 0.9f),
            WeaponKind.Handgun => new Vector3(0.06f, 0.16f, 0.24f),
            WeaponKind.Pump    => new Vector3(0.08f, 0.20f, 1.00f),
            WeaponKind.Sniper  => new Vector3(0.08f, 0.22f, 1.15f),
            _                  => new Vector3(0.14f, 0.29f, 1.45f),
        };

        /// <summary>Where the middle of each long gun's collider sits, in the model's own frame.</summary>
        private static Vector3 LongGunBoundsCentre(WeaponKind k) => k switch
        {
            WeaponKind.Pump   => new Vector3(0f, -0.048f, 0.194f),
            WeaponKind.Sniper => new Vector3(0.016f, 0.054f, 0.27f),
            _                 => new Vector3(0f, 0.077f, 0.218f),
        };

        /// <summary>
        /// Searches the root and all its descendants, inactive ones included, and returns the first
        /// exact name match, or null when there is none.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private static void SetupAmmo(AmmoKind k, GameObject go, Item item)
        {
            item.itemName = Catalog.Name(k);
            item.creditsWorth = Plugin.AmmoPrice[k].Value;
            item.weight = 1.02f;
            item.twoHanded = false;
            item.twoHandedAnimation = false;
            item.holdButtonUse = false;
            item.isDefensiveWeapon = false;

            var comp = go.AddComponent<AmmoBox>();
            comp.Kind = k;

            var model = Model(Assets.PrefabName(k), go, () => Placeholder.Box(k));

            Scan(go, Catalog.Name(k), $"{Rules.BoxRounds(k)} rounds.");
            // The rifle box gets its own size, and every other ammo kind shares one; the collider
            // stays centred on the origin.
            var size = k == AmmoKind.Rifle ? new Vector3(0.08f, 0.06f, 0.17f) : new Vector3(0.14f, 0.09f, 0.10f);
            Finish(go, comp, item, model, size, Vector3.zero);
        }

        /// <summary>
        /// The asset from the bundle, or a primitive stand-in if the bundle does not carry it, hung off
        /// the item under the name "Model".
        /// </summary>
        private static GameObject Model(string prefabName, GameObject go, System.Func<GameObject> placeholder)
        {
            var prefab = Assets.Load<GameObject>(prefabName);
            // A bundle model is instantiated straight under the item, while a placeholder is made
            // at the scene root, so the SetParent below is what attaches it.
            var model = prefab != null ? Object.Instantiate(prefab, go.transform, false) : placeholder();
            model.name = "Model";

            model.transform.SetParent(go.transform, false);
            foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = go.layer;

            // The item's own box collider is the grabbable one, so the model's colliders go.
            foreach (var c in model.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);

            return model;
        }

        private static void Scan(GameObject go, string header, string sub)
        {
            var node = go.GetComponentInChildren<ScanNodeProperties>(true);
            if (node == null) return;
            node.headerText = header;
            node.subText = sub;
        }

        private static void Finish(GameObject go, HazardItem comp, Item item, GameObject model,
                                   Vector3 colliderSize, Vector3 colliderCentre)
        {
            // The one grabbable collider sits on the item root, so its size and centre are in the
            // item's local frame.
            var box = go.AddComponent<BoxCollider>();
            box.size = colliderSize;
            box.center = colliderCentre;

            comp.itemProperties = item;
            comp.grabbable = true;
            comp.grabbableToEnemies = true;
            comp.isInFactory = false;
            comp.scrapValue = 0;
            comp.mainObjectRenderer = model.GetComponentInChildren<MeshRenderer>();

            item.toolTips = new string[0];
        }

        private static bool _shopRegistered;

        private static void RegisterShop()
        {
            // Guards against listing the items twice; each entry takes the item's creditsWorth at
            // the time it is registered.
            if (_shopRegistered) return;
            foreach (var kv in WeaponItems)
                LethalLib.Modules.Items.RegisterShopItem(kv.Value, null, null, InfoNode(Catalog.Info(kv.Key)), kv.Value.creditsWorth);
            foreach (var kv in AmmoItems)
                LethalLib.Modules.Items.RegisterShopItem(kv.Value, null, null, InfoNode(Catalog.Info(kv.Key)), kv.Value.creditsWorth);
            _shopRegistered = true;
        }

        private static TerminalNode InfoNode(string text)
        {
            // The info page replaces the previous text rather than appending to it.
            var n = ScriptableObject.CreateInstance<TerminalNode>();
                n.clearPreviousText = true;
                n.displayText = text;
            return n;
        }

        /// <summary>Applies the rack price and the weapon and ammo prices; non-positive prices are skipped.</summary>
        internal static void ApplyPrices(Settings.Values v)
        {
            GunRack.ApplyPrice(v.RackPrice);

            // The terminal's buyable list holds its own copies of the items; patch those too.
            var term = Object.FindObjectOfType<Terminal>();
            // Skips null items and prices of zero or less, so a 0 leaves the current price; every
            // buyable entry with the same item name is updated, and with no Terminal in the scene
            // only the Item changes.
            void Set(Item it, int price)
            {
                if (it == null || price <= 0) return;
                it.creditsWorth = price;
                if (term?.buyableItemsList == null) return;
                foreach (var node in term.buyableItemsList)
                    if (node != null && node.itemName == it.itemName) node.creditsWorth = price;
            }
            // Kinds that were never built map to null here and are skipped by Set.
            if (v.WeaponPrices != null)
                foreach (var kv in v.WeaponPrices)
                    Set(WeaponItems.TryGetValue(kv.Key, out var it) ? it : null, kv.Value);
            if (v.AmmoPrices != null)
                foreach (var kv in v.AmmoPrices)
                    Set(AmmoItems.TryGetValue(kv.Key, out var it) ? it : null, kv.Value);
        }

        /// <summary>
        /// Debug spawn for Mod Menu buttons: the prefab is spawned on the network a little in front of
        /// and above the player.
        /// </summary>
        internal static string Spawn(GameObject prefab, GameNetcodeStuff.PlayerControllerB player, string what)
        {
            // Returns null when nothing was spawned, and otherwise a short status line for the
            // caller.
            if (prefab == null || player == null) return null;
            // A player at the origin facing +Z, for example, spawns the item at (0, 0.5, 1.2).
            var pos = player.transform.position + player.transform.forward * 1.2f + Vector3.up * 0.5f;
            // With no round manager or scrap container, the object is placed at the scene root.
            var parent = RoundManager.Instance != null && RoundManager.Instance.spawnedScrapContainer != null
                ? RoundManager.Instance.spawnedScrapContainer : null;
            var obj = Object.Instantiate(prefab, pos, Quaternion.identity, parent);
            obj.SetActive(true);
            var grabbable = obj.GetComponent<GrabbableObject>();
            if (grabbable != null) grabbable.fallTime = 0f;
            obj.GetComponent<NetworkObject>().Spawn(false);
            Plugin.Log.LogInfo($"HazardPay: {what} spawned at {pos} (Mod Menu).");
            return $"spawned {what}";
        }

        /// <summary>A hash of the string that is the same across processes and platforms.</summary>
        internal static uint StableHash(string s)
        {
            // The first four of the sixteen MD5 digest bytes of the UTF-8 string become the hash.
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return System.BitConverter.ToUInt32(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)), 0);
        }

        /// <summary>
        /// These four dictionaries are filled by Build and keyed by kind; a kind that was skipped
        /// has no entry.
        /// </summary>
        internal static readonly Dictionary<WeaponKind, Item> WeaponItems = new Dictionary<WeaponKind, Item>();
        internal static readonly Dictionary<AmmoKind, Item> AmmoItems = new Dictionary<AmmoKind, Item>();
        internal static readonly Dictionary<WeaponKind, GameObject> WeaponPrefabs = new Dictionary<WeaponKind, GameObject>();
        internal static readonly Dictionary<AmmoKind, GameObject> AmmoPrefabs = new Dictionary<AmmoKind, GameObject>();

        /// <summary>
        /// A -90° turn about Z, taking the model's (x, y, z) to (y, -x, z).
        /// </summary>
        private static readonly Quaternion LongGunRoll = Quaternion.Euler(0f, 0f, -90f);
        /// <summary>
        /// Points the model's forward along the item's up and its up along the item's right.
        /// </summary>
        private static readonly Quaternion HandgunTurn = Quaternion.LookRotation(Vector3.up, Vector3.right);
        internal static readonly Vector3 HandgunSeat = new Vector3(0.045f, 0.11f, 0.02f);
        /// <summary>
        /// The vanilla trigger mark in the item's local frame, where the long guns are seated.
        /// </summary>
        private static readonly Vector3 VanillaTrigger = new Vector3(0.062f, 0.057f, -0.15f);
        /// <summary>
        /// The sniper's right-hand grip point in the model's own frame, used to line up the
        /// railgun.
        /// </summary>
        private static readonly Vector3 SniperGripR = new Vector3(0f, -0.075f, -0.101f);

        private static GameObject _container;
    }
}
