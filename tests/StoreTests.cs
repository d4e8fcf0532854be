/*
 * Checks the store side of the shared session. Each weapon and ammo item must be a registered
 * network prefab, and its object id hash must be the stable hash of a fixed prefix plus the prefab
 * name. The terminal must list it at its price under both the buy and info keywords.
 */
using System.Linq;
using Unity.Netcode;
using Xunit;
using Object = UnityEngine.Object;

namespace HazardPay.Tests;

public class StoreTests
{
    [Fact]
    public void ItemsAreNetworkPrefabsWithStableIdsAndSoldUnderTheirWordsAtTheConfiguredPrices()
    {
        Session.Start();
        var prefabs = NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).ToList();
        var terminal = Object.FindObjectOfType<Terminal>();
        var buy = terminal.terminalNodes.allKeywords.Single(k => k.word == "buy");
        var info = terminal.terminalNodes.allKeywords.Single(k => k.word == "info");

        void Check(UnityEngine.GameObject prefab, string name, string word, int price)
        {
            Assert.Contains(prefab, prefabs);
            // GlobalObjectIdHash is not public, so it is read through reflection on the prefab's
            // NetworkObject.
            var hash = typeof(NetworkObject).GetField("GlobalObjectIdHash", HarmonyLib.AccessTools.all)
                .GetValue(prefab.GetComponent<NetworkObject>());
            Assert.Equal(Registry.StableHash("prirovan.jalritor." + prefab.name), hash);
            Assert.Equal(price, terminal.buyableItemsList.Single(i => i.itemName == name).creditsWorth);
            Assert.Contains(buy.compatibleNouns, n => n.noun.word == word);
            Assert.Contains(info.compatibleNouns, n => n.noun.word == word);
        }

        Assert.Equal(5, Registry.WeaponPrefabs.Count);
        Assert.Equal(3, Registry.AmmoPrefabs.Count);
        foreach (var k in Catalog.Weapons)
            Check(Registry.WeaponPrefabs[k], Catalog.Name(k), Catalog.Word(k), k == WeaponKind.Handgun ? 250 : Rules.DefaultPrice(k));
        foreach (var k in Catalog.Ammo)
            Check(Registry.AmmoPrefabs[k], Catalog.Name(k), Catalog.Word(k), Rules.DefaultPrice(k));
        terminal.Type("buy sidearm");
        Assert.Contains("$250", terminal.currentText);
    }
}
