// Stand-in for the game's Terminal (the store: keywords, buyable items, decorations, credits, and typing a
// sentence to load a node and buy), TerminalNode, TerminalKeyword, CompatibleNoun and TerminalNodesList.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public Item[] buyableItemsList = new Item[0];
    public List<TerminalNode> ShipDecorSelection = new List<TerminalNode>();
    public int groupCredits = 60;
    public List<int> orderedItemsFromTerminal = new List<int>();
    public int numberOfItemsInDropship;
    public TerminalNode currentNode;
    public string currentText = "";

    // For a reader: every screen of text the terminal showed.
    public readonly List<string> Screens = new List<string>();

    private void Awake()
    {
    }

    private void Start()
    {
        RotateShipDecorSelection();
    }

    // The decorations on sale: every unlockable with a store node that is not always in stock.
    public void RotateShipDecorSelection()
    {
        // Every eligible decoration goes on sale here. The game instead puts a changing, random
        // few of them on sale.
        ShipDecorSelection.Clear();
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.unlockablesList == null) return;
        foreach (UnlockableItem unlockable in round.unlockablesList.unlockables)
            if (unlockable != null && unlockable.shopSelectionNode != null && !unlockable.alwaysInStock)
                ShipDecorSelection.Add(unlockable.shopSelectionNode);
    }

    // Host-driving: type a sentence (e.g. "buy shovel", then "confirm") and load the node it reaches.
    public TerminalNode Type(string sentence)
    {
        // Words must match a keyword exactly, and any word after the second is ignored, so "buy
        // shovel 3" orders one shovel. The game also matches shortened words and reads the typed
        // quantity.
        string[] words = (sentence ?? "").Trim().ToLowerInvariant()
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        TerminalNode node = null;
        if (words.Length > 0 && currentNode != null && currentNode.overrideOptions && currentNode.terminalOptions != null)
            node = currentNode.terminalOptions.FirstOrDefault(o => o?.noun != null && o.noun.word == words[0])?.result;
        if (node == null && words.Length > 0)
        {
            TerminalKeyword first = Keyword(words[0]);
            if (first != null && first.isVerb && words.Length > 1)
            {
                node = first.compatibleNouns?.FirstOrDefault(n => n?.noun != null && n.noun.word == words[1])?.result;
            }
            else if (first != null && !first.isVerb)
            {
                node = first.specialKeywordResult;
                if (node == null && first.defaultVerb != null)
                    node = first.defaultVerb.compatibleNouns?.FirstOrDefault(n => n?.noun == first)?.result;
            }
        }
        if (node == null)
        {
            node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = "[There was no action supplied with the word.]\n\n";
        }
        LoadNewNode(node);
        return currentNode;
    }

    private TerminalKeyword Keyword(string word)
    {
        TerminalKeyword[] all = terminalNodes != null ? terminalNodes.allKeywords : null;
        return all?.FirstOrDefault(k => k != null && k.word == word);
    }

    public void LoadNewNode(TerminalNode node)
    {
        if (node == null) return;
        int cost = node.itemCost;
        if (node.buyItemIndex >= 0 && node.buyItemIndex < buyableItemsList.Length)
        {
            // The price is the item's full creditsWorth with no sale discount applied, unlike the
            // game, which lowers the price of items on sale.
            cost = buyableItemsList[node.buyItemIndex].creditsWorth;
            if (!node.isConfirmationNode)
            {
                if (groupCredits < cost)
                {
                    Show("You could not afford these items!\nYour balance is $" + groupCredits + ".\n\n", node);
                    return;
                }
                groupCredits -= cost;
                orderedItemsFromTerminal.Add(node.buyItemIndex);
                // Each order adds exactly one item, and the dropship has no cap here. The game
                // orders the typed quantity and refuses orders beyond its dropship's limit.
                numberOfItemsInDropship++;
            }
        }
        else if (node.buyUnlockable && StartOfRound.Instance != null)
        {
            List<UnlockableItem> unlockables = StartOfRound.Instance.unlockablesList.unlockables;
            if (node.shipUnlockableID < 0 || node.shipUnlockableID >= unlockables.Count) return;
            UnlockableItem unlockable = unlockables[node.shipUnlockableID];
            if (unlockable.hasBeenUnlockedByPlayer || unlockable.alreadyUnlocked)
            {
                Show("You already have this item!\n\n", node);
                return;
            }
            if (groupCredits < cost)
            {
                Show("You could not afford this item!\nYour balance is $" + groupCredits + ".\n\n", node);
                return;
            }
            groupCredits -= cost;
            StartOfRound.Instance.BuyShipUnlockableServerRpc(node.shipUnlockableID, groupCredits);
        }
        string itemName = node.buyItemIndex >= 0 && node.buyItemIndex < buyableItemsList.Length
            ? buyableItemsList[node.buyItemIndex].itemName
            : node.creatureName;
        Show((node.displayText ?? "")
            .Replace("[totalCost]", "$" + cost)
            .Replace("[playerCredits]", "$" + groupCredits)
            .Replace("[itemName]", itemName)
            .Replace("[variableAmount]", "1"), node);
    }

    private void Show(string text, TerminalNode node)
    {
        currentNode = node;
        currentText = text;
        Screens.Add(text);
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    public int buyItemIndex = -1;
    public int itemCost;
    public bool isConfirmationNode;
    public bool buyUnlockable;
    public int shipUnlockableID = -1;
    public string creatureName = "";
    public bool overrideOptions;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun()
    {
    }

    public CompatibleNoun(TerminalKeyword noun, TerminalNode result)
    {
        this.noun = noun;
        this.result = result;
    }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
    public List<TerminalNode> terminalNodes = new List<TerminalNode>();
}
