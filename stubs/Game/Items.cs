/*
 * Stand-in for the game's item types (assembly Assembly-CSharp): the Item and Value assets, the
 * components on an item's prefab, and the valuable whose dollar value is picked after a delay.
 * Plain behaviour, written from what the plug-in looks up by name; it is not the game's code.
 * Methods that the plug-in patches are kept from being inlined.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum itemVolume
{
    small,
    medium,
    large
}

public enum itemType
{
    tool,
    healthPack
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

/// <summary>
/// A reference to an item's prefab, as the catalog holds it.
/// </summary>
public class PrefabRef
{
    public PrefabRef(GameObject prefab)
    {
        Prefab = prefab;
    }

    public GameObject Prefab { get; }
}

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public bool disabled;
    public int maxAmount = 1;
    public int maxAmountInShop = 1;
    public int minPlayerCount = 1;
    public bool maxPurchase;
    public bool physicalItem = true;
    public string status = "available";
    public itemType itemType;
    public string itemSecretShopType = "none";
    public string emojiIcon;
    public itemVolume itemVolume;
    public string colorPreset;
    public Value value;
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName;
    public string promptName;
    public string itemAssetName;
    public Sprite icon;

    /// <summary>
    /// This copy's value, picked between the Value's bounds when it wakes.
    /// </summary>
    public int value;

    private void Awake()
    {
        if (item != null && item.value != null)
        {
            value = Mathf.RoundToInt(item.value.valueMin + (float)Game.Random.NextDouble() * (item.value.valueMax - item.value.valueMin));
        }
    }

    /// <summary>
    /// The value times the shop's multiplier.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int PriceGet()
    {
        float multiplier = ShopManager.instance != null ? ShopManager.instance.itemValueMultiplier : 1f;
        return Mathf.RoundToInt(value * multiplier);
    }
}

public class ItemEquippable : MonoBehaviour
{
    public Sprite ItemIcon;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    public void DestroyPhysGrabObject()
    {
        Object.Destroy(gameObject);
    }
}

public class PhysGrabObjectCollider : MonoBehaviour
{
    public int colliderID;
}

public class ItemRubberDuck : MonoBehaviour
{
}

/// <summary>
/// Picks its dollar value a while after it wakes, through the DollarValueSet coroutine.
/// </summary>
public class ValuableObject : MonoBehaviour
{
    public float dollarValueCurrent;
    public float dollarValueOriginal;
    public int dollarValueOverride;
    public bool dollarValueSet;
    public float dollarValueMin = 1000f;
    public float dollarValueMax = 3000f;

    private void Awake()
    {
        StartCoroutine(DollarValueSet());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DollarValueSet()
    {
        yield return new WaitForSeconds(0.5f);
        dollarValueOriginal = Mathf.RoundToInt(dollarValueMin + (float)Game.Random.NextDouble() * (dollarValueMax - dollarValueMin));
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
    }

    /// <summary>
    /// The game's per-frame work on a valuable is not rebuilt here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
    }
}
