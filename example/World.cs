using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PeldeBex.Stoker.Example
{
    /// <summary>
    /// The game's part of the start: a world with its items, pieces and a local player, built from
    /// the stand-ins in stubs/. The tests build their worlds with it too.
    /// </summary>
    public static class World
    {
        public const long LocalPlayerId = 1001;
        public const long LocalUid = 100;

        /// <summary>Ends whatever ran before: objects, patches, loaded plug-ins, log and UI state.</summary>
        public static void Reset()
        {
            Engine.Reset();
            new Harmony("host").UnpatchAll();
            Chainloader.PluginInfos.Clear();
            ManualLogSource.Lines.Clear();
            ItemDrop.s_instances.Clear();
            ZoneStoragePlugin.Zones.Clear();
            ZNet.s_startAsServer = true;
            Game.m_worldLevel = 0;
            Application.isBatchMode = false;
            InventoryGui.m_visible = false;
        }

        /// <summary>A world session: this process is its server unless told otherwise.</summary>
        public static Player Start(bool server = true)
        {
            new ZDOMan(LocalUid);
            ZNet.s_startAsServer = server;
            GameObject root = new GameObject("_World");
            root.AddComponent<ZNetScene>();
            root.AddComponent<ZNet>();
            ObjectDB db = root.AddComponent<ObjectDB>();
            foreach (string[] item in new[]
            {
                new[] { "CopperOre", "Copper ore" }, new[] { "Copper", "Copper" }, new[] { "Coal", "Coal" },
                new[] { "Wood", "Wood" }, new[] { "FineWood", "Fine wood" },
            })
            {
                ItemDrop drop = new GameObject(item[0]).AddComponent<ItemDrop>();
                drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + item[0].ToLowerInvariant(), m_maxStackSize = 50 };
                drop.m_itemData.m_dropPrefab = drop.gameObject;
                db.m_items.Add(drop.gameObject);
                Localization.instance.m_words["item_" + item[0].ToLowerInvariant()] = item[1];
            }
            foreach (KeyValuePair<string, string> word in new Dictionary<string, string>
            {
                { "piece_smelter", "Smelter" }, { "piece_firepit", "Campfire" }, { "piece_oven", "Stone oven" },
                { "KEY_AltPlace", "Shift" }, { "KEY_Use", "E" }, { "msg_privatezone", "This area is private" },
            })
            {
                Localization.instance.m_words[word.Key] = word.Value;
            }
            root.AddComponent<Game>().m_playerProfile = new PlayerProfile(LocalPlayerId);

            GameObject body = new GameObject("Player");
            body.AddComponent<ZNetView>();
            Player player = body.AddComponent<Player>();
            player.m_playerID = LocalPlayerId;
            player.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, LocalPlayerId);
            return player;
        }

        public static ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

        /// <summary>A networked object with a piece, placed by the player with this id (0: by nobody).</summary>
        public static T Piece<T>(string name, Vector3 at, long creator = LocalPlayerId) where T : Component
        {
            GameObject go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_" + name;
            piece.SetCreator(creator);
            return go.AddComponent<T>();
        }

        /// <summary>A smelter that turns copper ore into copper with coal.</summary>
        public static Smelter Smelter(Vector3 at)
        {
            Smelter smelter = Piece<Smelter>("smelter", at);
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("CopperOre"), m_to = Item("Copper") });
            smelter.m_fuelItem = Item("Coal");
            return smelter;
        }

        public static Fireplace Fire(Vector3 at, bool canTurnOff = false)
        {
            Fireplace fire = Piece<Fireplace>("firepit", at);
            fire.m_fuelItem = Item("Wood");
            fire.m_canTurnOff = canTurnOff;
            return fire;
        }

        public static CookingStation Oven(Vector3 at)
        {
            CookingStation oven = Piece<CookingStation>("oven", at);
            oven.m_fuelItem = Item("Wood");
            return oven;
        }

        /// <summary>A public chest placed by the player, holding these kinds and counts.</summary>
        public static Container Chest(string name, Vector3 at, params (string Kind, int Count)[] items)
        {
            Container chest = Piece<Container>(name, at);
            foreach ((string kind, int count) in items)
            {
                chest.GetInventory().AddItem(kind, count, 1, 0, 0L, "");
            }
            return chest;
        }

        /// <summary>A ward of the player with this id, enabled.</summary>
        public static PrivateArea Ward(Vector3 at, long creator) => Piece<PrivateArea>("guard_stone", at, creator);
    }
}
