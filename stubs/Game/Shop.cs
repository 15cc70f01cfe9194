/*
 * Stand-in for the game's shop (assembly Assembly-CSharp): the ShopManager with its item volumes
 * and price multiplier, and the PunManager that fills the volumes from the catalog, keeping each
 * item's shop cap counted over the spawns so far. Plain behaviour, written from what the plug-in
 * looks up by name; it is not the game's code. Methods that the plug-in patches are kept from
 * being inlined.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemVolume : MonoBehaviour
{
    public itemVolume itemVolume;
}

public class ItemSpawn
{
    public Item item;
    public GameObject instance;
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    public float itemValueMultiplier = 4f;
    public int shopLevel;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Lays out the shelves: four small volumes and one medium.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopInitialize(bool firstVisit)
    {
        itemVolumes.Clear();
        for (int i = 0; i < 5; i++)
        {
            GameObject volume = new GameObject("Item Volume " + i);
            volume.transform.SetParent(transform, false);
            volume.transform.localPosition = new Vector3(i * 0.5f, 1f, 0f);
            ItemVolume itemVolume = volume.AddComponent<ItemVolume>();
            itemVolume.itemVolume = i < 4 ? global::itemVolume.small : global::itemVolume.medium;
            itemVolumes.Add(itemVolume);
        }
        SetShopLevel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShopLevel()
    {
        shopLevel++;
    }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Fills every volume still listed with a catalog item of its kind whose shop cap is not yet
    /// reached by the spawns so far.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopPopulateItemVolumes(List<ItemSpawn> itemSpawns)
    {
        int index = 0;
        foreach (ItemVolume volume in ShopManager.instance.itemVolumes.ToList())
        {
            List<Item> items = StatsManager.instance.itemDictionary.Values
                .Where(item => !item.disabled && item.itemVolume == volume.itemVolume && itemSpawns.Count(spawn => spawn.item == item) < item.maxAmountInShop)
                .ToList();
            if (items.Count > 0)
            {
                SpawnShopItem(volume, items, ref index, false, itemSpawns);
            }
        }
    }

    /// <summary>
    /// Places the next item of the list at the volume and records the spawn.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnShopItem(ItemVolume volume, List<Item> items, ref int index, bool isSecret, List<ItemSpawn> itemSpawns)
    {
        Item item = items[index % items.Count];
        index++;
        GameObject spawned = Object.Instantiate(item.prefab.Prefab, volume.transform.position, volume.transform.rotation);
        itemSpawns.Add(new ItemSpawn { item = item, instance = spawned });
        return true;
    }
}
