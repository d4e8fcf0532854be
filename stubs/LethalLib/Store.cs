// Stand-in for LethalLib's store modules (Items, Unlockables, StoreType): registered items and unlockables are
// listed in the terminal when it wakes, each under a noun made from its name (lower case, spaces as dashes)
// for the `buy` and `info` verbs; unlockables join the round's unlockables list with a shop selection node.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalLib.Modules
{
    public enum StoreType
    {
        None,
        ShipUpgrade,
        Decor,
    }

    public class Items
    {
        public class ShopItem
        {
            public Item item;
            public TerminalNode buyNode1;
            public TerminalNode buyNode2;
            public TerminalNode itemInfo;
            public int price;
        }

        public static List<ShopItem> shopItems = new List<ShopItem>();

        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null,
            TerminalNode itemInfo = null, int price = -1)
        {
            shopItems.Add(new ShopItem { item = shopItem, buyNode1 = buyNode1, buyNode2 = buyNode2, itemInfo = itemInfo, price = price });
        }

        private static void StartOfRoundAwake(StartOfRound __instance)
        {
            if (__instance.allItemsList == null) return;
            foreach (ShopItem shop in shopItems)
                if (shop.item != null && !__instance.allItemsList.itemsList.Contains(shop.item))
                    __instance.allItemsList.itemsList.Add(shop.item);
        }

        private static void TerminalAwake(Terminal __instance)
        {
            if (__instance.terminalNodes == null) return;
            List<Item> buyable = __instance.buyableItemsList.ToList();
            foreach (ShopItem shop in shopItems)
            {
                Item item = shop.item;
                if (item == null) continue;
                int index = buyable.IndexOf(item);
                if (index < 0)
                {
                    buyable.Add(item);
                    index = buyable.Count - 1;
                }
                if (shop.price >= 0) item.creditsWorth = shop.price;

                shop.buyNode1 = shop.buyNode1 != null ? shop.buyNode1 : Store.Node(item.itemName.Replace(" ", "-") + "BuyNode1",
                    "You have requested to order " + item.itemName + ". Total cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n");
                shop.buyNode2 = shop.buyNode2 != null ? shop.buyNode2 : Store.Node(item.itemName.Replace(" ", "-") + "BuyNode2",
                    "Ordered [variableAmount] " + item.itemName + ". Your new balance is [playerCredits].\n\n");
                shop.itemInfo = shop.itemInfo != null ? shop.itemInfo : Store.Node(item.itemName.Replace(" ", "-") + "InfoNode",
                    "[No information about this object was found.]\n\n");

                shop.buyNode1.buyItemIndex = index;
                shop.buyNode1.itemCost = item.creditsWorth;
                shop.buyNode1.isConfirmationNode = true;
                shop.buyNode1.overrideOptions = true;
                shop.buyNode1.terminalOptions = Store.ConfirmOrDeny(__instance, shop.buyNode2);
                shop.buyNode2.buyItemIndex = index;
                shop.buyNode2.itemCost = item.creditsWorth;
                shop.buyNode2.isConfirmationNode = false;

                Store.AddNoun(__instance, item.itemName, shop.buyNode1, shop.itemInfo);
            }
            __instance.buyableItemsList = buyable.ToArray();
        }
    }

    public class Unlockables
    {
        public class RegisteredUnlockable
        {
            public UnlockableItem unlockable;
            public StoreType StoreType;
            public TerminalNode buyNode1;
            public TerminalNode buyNode2;
            public TerminalNode itemInfo;
            public int price;
        }

        public static List<RegisteredUnlockable> registeredUnlockables = new List<RegisteredUnlockable>();

        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType = StoreType.None,
            TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            registeredUnlockables.Add(new RegisteredUnlockable
            {
                unlockable = unlockable,
                StoreType = storeType,
                buyNode1 = buyNode1,
                buyNode2 = buyNode2,
                itemInfo = itemInfo,
                price = price,
            });
        }

        private static void StartOfRoundAwake(StartOfRound __instance)
        {
            if (__instance.unlockablesList == null) return;
            List<UnlockableItem> list = __instance.unlockablesList.unlockables;
            foreach (RegisteredUnlockable registered in registeredUnlockables)
            {
                UnlockableItem unlockable = registered.unlockable;
                if (unlockable == null) continue;
                int index = list.FindIndex(u => u != null && u.unlockableName == unlockable.unlockableName);
                if (index < 0)
                {
                    list.Add(unlockable);
                    index = list.Count - 1;
                }
                if (registered.StoreType == StoreType.None) continue;

                string name = unlockable.unlockableName;
                registered.buyNode1 = registered.buyNode1 != null ? registered.buyNode1 : Store.Node(name.Replace(" ", "-") + "BuyNode1",
                    "You have requested to order " + name + ". Total cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n");
                registered.buyNode2 = registered.buyNode2 != null ? registered.buyNode2 : Store.Node(name.Replace(" ", "-") + "BuyNode2",
                    "Ordered " + name + "! Your new balance is [playerCredits].\n\n");
                registered.itemInfo = registered.itemInfo != null ? registered.itemInfo : Store.Node(name.Replace(" ", "-") + "InfoNode",
                    "[No information about this object was found.]\n\n");

                registered.buyNode1.shipUnlockableID = index;
                registered.buyNode1.itemCost = registered.price;
                registered.buyNode1.creatureName = name;
                registered.buyNode1.overrideOptions = true;
                registered.buyNode2.shipUnlockableID = index;
                registered.buyNode2.itemCost = registered.price;
                registered.buyNode2.creatureName = name;
                registered.buyNode2.buyUnlockable = true;
                unlockable.shopSelectionNode = registered.buyNode1;
            }
        }

        private static void TerminalAwake(Terminal __instance)
        {
            if (__instance.terminalNodes == null) return;
            foreach (RegisteredUnlockable registered in registeredUnlockables)
            {
                if (registered.unlockable == null || registered.StoreType == StoreType.None || registered.buyNode1 == null) continue;
                registered.buyNode1.terminalOptions = Store.ConfirmOrDeny(__instance, registered.buyNode2);
                Store.AddNoun(__instance, registered.unlockable.unlockableName, registered.buyNode1, registered.itemInfo);
            }
        }
    }

    internal static class Store
    {
        internal static TerminalNode Node(string name, string text)
        {
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = name;
            node.displayText = text;
            node.clearPreviousText = true;
            node.maxCharactersToType = 15;
            return node;
        }

        private static TerminalKeyword Keyword(Terminal terminal, string word) =>
            terminal.terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == word);

        // The confirm and deny options of a purchase; deny leads to the terminal's own cancel node when it has one.
        internal static CompatibleNoun[] ConfirmOrDeny(Terminal terminal, TerminalNode confirmed)
        {
            TerminalKeyword confirm = Keyword(terminal, "confirm");
            TerminalKeyword deny = Keyword(terminal, "deny");
            TerminalNode cancel = deny != null && deny.specialKeywordResult != null
                ? deny.specialKeywordResult
                : Node("CancelPurchase", "Cancelled order.\n\n");
            var options = new List<CompatibleNoun>();
            if (confirm != null) options.Add(new CompatibleNoun(confirm, confirmed));
            if (deny != null) options.Add(new CompatibleNoun(deny, cancel));
            return options.ToArray();
        }

        // A noun keyword for the name, under the buy verb (to the buy node) and the info verb (to the info node).
        internal static void AddNoun(Terminal terminal, string name, TerminalNode buyNode, TerminalNode infoNode)
        {
            string word = name.ToLowerInvariant().Replace(" ", "-");
            TerminalKeyword buy = Keyword(terminal, "buy");
            TerminalKeyword info = Keyword(terminal, "info");
            TerminalKeyword noun = Keyword(terminal, word);
            if (noun == null)
            {
                noun = ScriptableObject.CreateInstance<TerminalKeyword>();
                noun.name = word;
                noun.word = word;
                noun.isVerb = false;
                noun.defaultVerb = buy;
                terminal.terminalNodes.allKeywords = terminal.terminalNodes.allKeywords.Append(noun).ToArray();
            }
            Add(buy, noun, buyNode);
            Add(info, noun, infoNode);
        }

        private static void Add(TerminalKeyword verb, TerminalKeyword noun, TerminalNode result)
        {
            if (verb == null || result == null) return;
            CompatibleNoun existing = verb.compatibleNouns.FirstOrDefault(n => n != null && n.noun == noun);
            if (existing != null) existing.result = result;
            else verb.compatibleNouns = verb.compatibleNouns.Append(new CompatibleNoun(noun, result)).ToArray();
        }
    }
}
