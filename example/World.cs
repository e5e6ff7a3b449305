/*
 * Builds a fresh in-memory game. It clears the engine and the item database, hosts or joins over
 * ZNet, and adds the game, console, inventory screen and camera. It then registers five items plus
 * a stew, two crafting stations, three recipes and one buildable wall, spawns the player holding
 * an equipped club, and places a troll. Last, it loads the plug-in by finding the type marked with
 * BepInPlugin in the VikingAllfather assembly. Creature, Workbench and Forge are replaced on every
 * Start and are read directly by Program and the tests.
 */
using BepInEx;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace VikingAllfather.Example
{
    /// <summary>
    /// The host's part: a fresh game with the player, a small world, and the plug-in loaded as the loader loads it.
    /// </summary>
    public static class World
    {
        public static Character Creature;
        public static CraftingStation Workbench, Forge;
        /// <summary>
        /// Hosts the world (alone when port is 0), or joins joinHost.
        /// </summary>
        public static Player Start(string playerName, string worldName, int port, string joinHost = null)
        {
            // Clearing first and dropping the local player lets Start be called again, as the
            // tests do, without keeping objects from the previous game.
            Engine.Clear(); ObjectDB.instance = new ObjectDB(); Player.m_localPlayer = null;
            GameObject host = new GameObject("Game");
            ZNet net = host.AddComponent<ZNet>(); if (joinHost == null) net.Host(worldName, port); else net.Join(joinHost, port);
            host.AddComponent<Game>().m_playerProfile = new PlayerProfile(playerName);
            host.AddComponent<Terminal>(); host.AddComponent<InventoryGui>(); new GameObject("Camera").AddComponent<GameCamera>();
            ItemDrop wood = Item("Wood", 50), raspberry = Item("Raspberry", 50), blueberry = Item("Blueberry", 50);
            // The club's maximum quality is 4. The helmet carries a DLC tag, and the others have
            // none.
            ItemDrop club = Item("Club", 1, 4), helmet = Item("Helmet", 1, 1, "Festive"), stew = Item("Stew", 10);
            Workbench = new GameObject("Workbench").AddComponent<CraftingStation>(); Workbench.m_name = "Workbench";
            // Only the forge is marked as an upgrader.
            Forge = new GameObject("Forge").AddComponent<CraftingStation>(); Forge.m_name = "Forge"; Forge.m_upgrader = true;
            // Need(wood, 6, 3) sets an amount of 6 with 3 per level. The club and helmet both need
            // the workbench.
            Recipe(club, Workbench, false, Need(wood, 6, 3)); Recipe(helmet, Workbench, false, Need(wood, 4, 2));
            // Stew needs no station and is marked as needing only one of its two ingredients.
            Recipe(stew, null, true, Need(raspberry, 3, 3), Need(blueberry, 3, 3));
            Piece wall = new GameObject("Wall").AddComponent<Piece>(); wall.m_name = "Wall"; wall.m_resources = new[] { Need(wood, 2, 0) }; ObjectDB.instance.m_pieces.Add(wall);
            Player player = Game.instance.SpawnPlayer();
            // Clone gives the inventory its own item data, separate from the registered club's
            // data, before it is marked equipped.
            ItemDrop.ItemData equipped = club.m_itemData.Clone(); equipped.m_equipped = true; player.GetInventory().AddItem(equipped);
            Creature = new GameObject("Troll").AddComponent<Character>(); Creature.m_name = "Troll"; Creature.m_health = Creature.m_maxHealth = 1000f; Creature.transform.position = new Vector3(3f, 0f, 3f);
            // First throws if the assembly holds no type with the plug-in attribute.
            Type plugin = Assembly.Load("VikingAllfather").GetTypes().First(type => type.GetCustomAttribute<BepInPlugin>() != null);
            // Adding the plug-in as a component is what starts it, so it is created only after the
            // world, player and troll exist.
            new GameObject("BepInEx_Manager").AddComponent(plugin);
            return player;
        }
        /// <summary>
        /// Items are found by GameObject name, which Item sets to the display name. An unknown name
        /// throws, and the clone's stack is set to count.
        /// </summary>
        public static void Give(Inventory inventory, string item, int count) { ItemDrop.ItemData given = ObjectDB.instance.m_items.First(drop => drop.name == item).m_itemData.Clone(); given.m_stack = count; inventory.AddItem(given); }
        private static ItemDrop Item(string name, int stack, int maxQuality = 1, string dlc = "")
        {
            ItemDrop item = new GameObject(name).AddComponent<ItemDrop>(); item.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = stack, m_maxQuality = maxQuality, m_dlc = dlc };
            ObjectDB.instance.m_items.Add(item); return item;
        }
        /// <summary>
        /// Every requirement gets an extra amount of 1 for recipes that take only one ingredient.
        /// </summary>
        private static Piece.Requirement Need(ItemDrop item, int amount, int amountPerLevel) { return new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = amountPerLevel, m_extraAmountOnlyOneIngredient = 1 }; }
        /// <summary>
        /// A recipe takes its item's name, which lets Program and the tests find it by item name.
        /// </summary>
        private static void Recipe(ItemDrop item, CraftingStation station, bool onlyOne, params Piece.Requirement[] resources) { ObjectDB.instance.m_recipes.Add(new Recipe { name = item.name, m_item = item, m_craftingStation = station, m_requireOnlyOneIngredient = onlyOne, m_resources = resources }); }
    }
}
