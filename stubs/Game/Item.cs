// Stand-in for the game's Item (the ScriptableObject describing an item kind), ItemGroup, AllItemsList and Battery.
using System.Collections.Generic;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public GameObject spawnPrefab;
    public bool isScrap;
    public int creditsWorth;
    public float weight = 1f;
    public int minValue;
    public int maxValue;
    public int highestSalePercentage = 80;

    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool holdButtonUse;
    public bool isDefensiveWeapon;
    public bool isConductiveMetal;
    public bool requiresBattery;
    public float batteryUsage = 20f;
    public bool itemIsTrigger;
    public bool automaticallySetUsingPower = true;
    public bool syncUseFunction;
    public bool saveItemVariable;
    public bool canBeGrabbedBeforeGameStart;
    public bool itemSpawnsOnGround = true;
    public bool usableInSpecialAnimations;

    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public Sprite itemIcon;
    public string[] toolTips = new string[0];

    public string grabAnim;

    public Vector3 rotationOffset;
    public Vector3 positionOffset;
    public float verticalOffset;
}

public class ItemGroup : ScriptableObject
{
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

/// <summary>
/// The game's scan node also holds its scan range and line-of-sight settings; this stub keeps only
/// the text, value and node type.
/// </summary>
public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int scrapValue;
    public int nodeType;
}
