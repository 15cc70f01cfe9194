/*
 * Stand-in for the game's managers (assembly Assembly-CSharp): the StatsManager whose item catalog
 * is filled a frame after the game starts, with prefabs kept under an inactive object; the level
 * generator; SemiFunc. Plain behaviour, written from what the plug-in looks up by name; it is not
 * the game's code. Methods that the plug-in patches are kept from being inlined.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// The stand-in's own shared random source; not a type of the game's.
/// </summary>
public static class Game
{
    public static readonly System.Random Random = new System.Random();
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public int runLevel;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// The catalog fills on the first frame.
    /// </summary>
    private void Update()
    {
        if (itemDictionary.Count == 0)
        {
            LoadItems();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunStartStats()
    {
        runLevel = 1;
    }

    private void LoadItems()
    {
        GameObject prefabs = new GameObject("Game Item Prefabs");
        prefabs.SetActive(false);
        AddItem(prefabs.transform, "Item Rubber Duck", itemVolume.small, 2, 1000f, 3000f, true);
        AddItem(prefabs.transform, "Item Health Pack Small", itemVolume.small, 2, 500f, 800f, false);
        AddItem(prefabs.transform, "Item Drone Battery", itemVolume.medium, 1, 1500f, 2500f, false);
    }

    private void AddItem(Transform holder, string assetName, itemVolume volume, int maxInShop, float valueMin, float valueMax, bool isDuck)
    {
        Value value = ScriptableObject.CreateInstance<Value>();
        value.name = assetName + " Value";
        value.valueMin = valueMin;
        value.valueMax = valueMax;

        GameObject prefab = new GameObject(assetName);
        prefab.transform.SetParent(holder, false);
        prefab.layer = 16;
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<PhotonView>();
        prefab.AddComponent<PhysGrabObject>();
        prefab.AddComponent<ItemEquippable>();
        prefab.AddComponent<Light>();
        prefab.AddComponent<AudioSource>();
        GameObject mesh = new GameObject("Mesh");
        mesh.transform.SetParent(prefab.transform, false);
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        mesh.AddComponent<MeshRenderer>();
        GameObject collider = new GameObject("Collider");
        collider.layer = 17;
        collider.transform.SetParent(prefab.transform, false);
        collider.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        collider.AddComponent<PhysGrabObjectCollider>();
        if (isDuck)
        {
            prefab.AddComponent<ItemRubberDuck>();
            prefab.AddComponent<ValuableObject>();
        }

        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = assetName;
        item.itemName = assetName.Substring("Item ".Length);
        item.itemVolume = volume;
        item.maxAmountInShop = maxInShop;
        item.value = value;
        item.prefab = new PrefabRef(prefab);
        ItemAttributes attributes = prefab.AddComponent<ItemAttributes>();
        attributes.item = item;
        attributes.itemName = item.itemName;
        attributes.itemAssetName = assetName;
        itemDictionary.Add(assetName, item);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public bool Generated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDone()
    {
        Generated = true;
    }
}

public static class SemiFunc
{
    /// <summary>
    /// One player on this machine: always the master.
    /// </summary>
    public static bool IsMasterClientOrSingleplayer()
    {
        return true;
    }
}
