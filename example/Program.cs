/*
 * The host's part, which the mod loader and the game do around the plug-in: starts the engine
 * loop, loads REPOLib and the plug-in and adds each plug-in class to the loader's object, starts
 * the game, then runs one action a line from standard input, with at least one frame after each,
 * and prints what the game shows. The end of the input ends it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace FanTotemOfImmortality.Example
{
    /// <summary>
    /// Static fields hold the host's state across input lines, and each action reads or replaces
    /// them. The player and the shop start empty until the "level" and "shop" actions create them.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Holds the instances that the last shop visit placed, in spawn order. Every reader skips
        /// null entries, "take" removes an item, and the next visit destroys whatever is left.
        /// </summary>
        private static readonly List<GameObject> OnSale = new List<GameObject>();
        /// <summary>
        /// Carries every plug-in component, so destroying it in the "unload" action removes
        /// REPOLib's plug-ins and this project's plug-in together.
        /// </summary>
        private static GameObject pluginObject;
        private static GameObject gameObject;
        private static GameObject player;
        private static GameObject shop;

        private static void Main()
        {
            // The loader loads the plug-ins in dependency order and adds each plug-in class to its
            // own object, which survives scene loads.
            pluginObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(pluginObject);
            // REPOLib is loaded and attached before the plug-in, so its components wake first.
            foreach (string assemblyName in new[] { "REPOLib", "FanTotemOfImmortality" })
            {
                foreach (Type type in Assembly.Load(assemblyName).GetTypes())
                {
                    // Abstract classes are skipped because AddComponent cannot create them.
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract)
                    {
                        pluginObject.AddComponent(type);
                    }
                }
            }

            // Each manager's Awake stores itself in its static instance field. The plug-ins are
            // attached before this object exists.
            gameObject = new GameObject("Game Manager");
            gameObject.AddComponent<StatsManager>();
            gameObject.AddComponent<PunManager>();
            gameObject.AddComponent<LevelGenerator>();
            // On this first frame, StatsManager.Update finds the catalog empty and loads the three
            // items, so a "shop" action sent later can fill its volumes.
            EngineLoop.RunFrame();

            string line;
            // ReadLine returns null at the end of input, which ends the loop and the program.
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                // Only FormatException is caught, which comes from the number parsing in "wait"
                // and "hurt". For example, "hurt x" prints "not a number: hurt x", and any other
                // exception ends Main.
                try
                {
                    Run(line);
                }
                catch (FormatException)
                {
                    Console.WriteLine("not a number: " + line);
                }
                // A frame runs after every nonblank line, including one that failed, so Update and
                // coroutines advance at least once per action.
                EngineLoop.RunFrame();
            }
        }

        private static void Run(string line)
        {
            // The line splits at the first space: "take rubber duck" gives action "take" and
            // argument "rubber duck". Action names match case-sensitively.
            int space = line.IndexOf(' ');
            string action = space < 0 ? line : line.Substring(0, space);
            string argument = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            switch (action)
            {
                case "level":
                    StartLevel();
                    break;
                case "shop":
                    VisitShop();
                    break;
                case "prices":
                    PrintPrices();
                    break;
                case "take":
                    Take(argument);
                    break;
                case "hold":
                    Hold(argument);
                    break;
                case "hurt":
                case "death":
                case "playerdeath":
                    Harm(action, argument);
                    break;
                case "key":
                    if (Enum.TryParse(argument, true, out KeyCode key))
                    {
                        EngineLoop.PressKey(key);
                    }
                    else
                    {
                        Console.WriteLine("unknown key: " + argument);
                    }
                    break;
                case "wait":
                    // The invariant culture makes "0.5" parse with a dot whatever the machine's
                    // locale is.
                    EngineLoop.RunSeconds(float.Parse(argument, CultureInfo.InvariantCulture));
                    break;
                case "find":
                    Find(argument);
                    break;
                case "unload":
                    UnityEngine.Object.Destroy(pluginObject);
                    Console.WriteLine("plug-in unloaded");
                    break;
                default:
                    Console.WriteLine("unknown action: " + line);
                    break;
            }
        }

        /// <summary>
        /// A new level: run start, generation done, and the local player at (10, 0, 4) facing yaw
        /// 90 with full health and an empty inventory.
        /// </summary>
        private static void StartLevel()
        {
            // The run-start stats come before the generation-done call, in the order a real level
            // start has them.
            StatsManager.instance.RunStartStats();
            gameObject.GetComponent<LevelGenerator>().GenerateDone();
            if (player != null)
            {
                // The old player is removed at once, so it is never alive alongside the new one.
                UnityEngine.Object.DestroyImmediate(player);
            }
            player = new GameObject("Player");
            player.transform.position = new Vector3(10f, 0f, 4f);
            player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            // The add order matters because each component wakes as it is added. PlayerHealth's
            // Awake needs the PhotonView and the avatar to exist already, and it then sets the
            // avatar's playerHealth, which the avatar's own Awake found null.
            player.AddComponent<Photon.Pun.PhotonView>();
            player.AddComponent<PlayerAvatar>();
            player.AddComponent<PlayerHealth>();
            player.AddComponent<PhysGrabber>();
            player.AddComponent<Inventory>();
            Console.WriteLine("level started; player at " + player.transform.position);
        }

        /// <summary>
        /// A new visit: the last shop and what it did not sell are gone, a new one is laid out and
        /// filled.
        /// </summary>
        private static void VisitShop()
        {
            if (shop != null)
            {
                UnityEngine.Object.DestroyImmediate(shop);
            }
            // Held items stay in OnSale, so they are destroyed here too. Taken items were removed
            // from the list and survive the new visit.
            foreach (GameObject item in OnSale.Where(item => item != null))
            {
                UnityEngine.Object.DestroyImmediate(item);
            }
            OnSale.Clear();
            shop = new GameObject("Shop");
            // Lays out four small volumes and one medium one. The new ShopManager becomes
            // ShopManager.instance, so prices use its multiplier of 4, and an item worth 2000 is
            // priced 8000.
            shop.AddComponent<ShopManager>().ShopInitialize(true);
            List<ItemSpawn> spawns = new List<ItemSpawn>();
            // The spawns list doubles as the cap counter. With the loaded catalog, the two small
            // kinds, capped at 2 each, fill the four small volumes, and the battery fills the
            // medium one.
            PunManager.instance.ShopPopulateItemVolumes(spawns);
            OnSale.AddRange(spawns.Select(spawn => spawn.instance));
            PrintPrices();
        }

        private static void PrintPrices()
        {
            foreach (GameObject item in OnSale.Where(item => item != null))
            {
                ValuableObject valuable = item.GetComponent<ValuableObject>();
                // The dollar value is picked 0.5 seconds after the valuable wakes. It reads 0 in
                // the listing printed by "shop" and shows a value only after "wait 0.5" and then
                // "prices".
                Console.WriteLine(item.name + ": price " + item.GetComponent<ItemAttributes>().PriceGet() +
                    (valuable == null ? string.Empty : ", dollar value " + valuable.dollarValueCurrent.ToString("F0", CultureInfo.InvariantCulture)));
            }
        }

        private static void Take(string name)
        {
            GameObject item = FindOnSale(name);
            // Before any level there is no Inventory, so "take" reports no free spot. The three
            // spots mean a fourth take also reports none.
            InventorySpot spot = Inventory.instance == null ? null : Inventory.instance.GetAllSpots().FirstOrDefault(candidate => candidate.CurrentItem == null);
            if (item == null || spot == null)
            {
                Console.WriteLine(item == null ? "nothing on sale named " + name : "no free inventory spot");
                return;
            }
            // Only the ItemEquippable reference goes into the spot, and the object stays in the
            // scene. Removing it from OnSale stops a second take and the next visit's cleanup.
            spot.CurrentItem = item.GetComponent<ItemEquippable>();
            OnSale.Remove(item);
            Console.WriteLine("took " + item.name + " into the inventory");
        }

        private static void Hold(string name)
        {
            GameObject item = FindOnSale(name);
            if (item == null || PlayerAvatar.instance == null)
            {
                Console.WriteLine(item == null ? "nothing on sale named " + name : "no player");
                return;
            }
            // The item stays on sale. Holding the same item again adds the same grabber a second
            // time.
            item.GetComponent<PhysGrabObject>().playerGrabbing.Add(PlayerAvatar.instance.GetComponent<PhysGrabber>());
            Console.WriteLine("holding " + item.name);
        }

        private static void Harm(string action, string argument)
        {
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar == null)
            {
                Console.WriteLine("no player");
                return;
            }
            if (action == "hurt")
            {
                // Starting from 100, "hurt 30" leaves 70, and "hurt 100" clamps health to 0 and
                // calls Death. A dead player takes no further damage.
                avatar.playerHealth.Hurt(int.Parse(argument, CultureInfo.InvariantCulture), false, -1);
            }
            else if (action == "death")
            {
                // This route goes through PlayerHealth.Death, which calls PlayerDeath.
                // "playerdeath" calls the avatar directly and skips that step.
                avatar.playerHealth.Death();
            }
            else
            {
                avatar.PlayerDeath(-1);
            }
            // Neither death route changes the health values, so "death" can print "health 100 of
            // 100, dead".
            Console.WriteLine("health " + avatar.playerHealth.health + " of " + avatar.playerHealth.maxHealth + ", " + (avatar.deadSet ? "dead" : "alive"));
        }

        /// <summary>
        /// Prints each active object of that name and everything below it.
        /// </summary>
        private static void Find(string name)
        {
            // Inactive objects are excluded, so the catalog prefabs under their inactive holder
            // are never matched. The name must match exactly, including case.
            Transform[] found = UnityEngine.Object.FindObjectsOfType<Transform>(false).Where(transform => transform.name == name).ToArray();
            if (found.Length == 0)
            {
                Console.WriteLine("nothing named " + name);
            }
            foreach (Transform transform in found)
            {
                PrintTree(transform, string.Empty);
            }
        }

        private static void PrintTree(Transform transform, string indent)
        {
            Renderer renderer = transform.GetComponent<Renderer>();
            Console.WriteLine(indent + transform.name + ": position " + transform.position + ", scale " + transform.localScale +
                ", active " + transform.gameObject.activeInHierarchy + ", renderer " + (renderer == null ? "none" : renderer.enabled ? "on" : "off"));
            // Children are walked whether active or not, indented two more spaces per level, so
            // inactive children of a found object still print.
            for (int i = 0; i < transform.childCount; i++)
            {
                PrintTree(transform.GetChild(i), indent + "  ");
            }
        }

        private static GameObject FindOnSale(string name)
        {
            // This is a case-insensitive substring match that returns the first hit in spawn
            // order, so "duck" finds an item named "Item Rubber Duck".
            return OnSale.FirstOrDefault(item => item != null && item.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
