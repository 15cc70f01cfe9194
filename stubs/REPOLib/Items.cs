/*
 * Small working replacement of REPOLib's item registration: RegisterItem points the item at the
 * prefab that carries the given ItemAttributes and adds it to the game's catalog under its name,
 * so the game spawns it like its own items. Written from the plug-in's call; it is not REPOLib's
 * code.
 */
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Items
    {
        /// <summary>
        /// Returns the registered item, or null for an ItemAttributes without an Item or a prefab,
        /// or while the game has no catalog.
        /// </summary>
        public static Item RegisterItem(ItemAttributes itemAttributes)
        {
            if (itemAttributes == null || itemAttributes.item == null || itemAttributes.gameObject == null || StatsManager.instance == null)
            {
                return null;
            }
            Item item = itemAttributes.item;
            item.prefab = new PrefabRef(itemAttributes.gameObject);
            StatsManager.instance.itemDictionary[item.name] = item;
            return item;
        }
    }
}
