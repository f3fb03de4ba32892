// Stand-in for the Jötunn item library: item and requirement configs, custom items cloned from the
// game's prefabs, and the item, prefab and localization managers.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Extensions
{
    /// <summary>
    /// Holds the library's extension namespace; none of its extensions is called here.
    /// </summary>
    public static class ObjectExtensions
    {
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public Sprite Icon { get; set; }
        public bool Enabled { get; set; } = true;
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; } = "";
        public string RepairStation { get; set; } = "";
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
        /// <summary>
        /// Copies the game's prefab under the library's inactive holder, named after the item, and
        /// applies the config's name, description and icon. Without that prefab, ItemPrefab is null.
        /// </summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemConfig = itemConfig;
            var source = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (!source) return;
            ItemPrefab = UnityEngine.Object.Instantiate(source, Managers.PrefabManager.Instance.Holder);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            var shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name; shared.m_description = itemConfig.Description;
            if (itemConfig.Icon) shared.m_icons = new[] { itemConfig.Icon };
        }
    }

    public class CustomLocalization
    {
        readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();
        public void AddTranslation(in string language, Dictionary<string, string> tokenValue)
        {
            if (!languages.TryGetValue(language, out var tokens)) languages[language] = tokens = new Dictionary<string, string>();
            foreach (var pair in tokenValue) tokens[pair.Key] = pair.Value;
        }
        /// <summary>
        /// The text of a token ("$name" or "name") in the language, or the token itself.
        /// </summary>
        public string Translate(string language, string token) =>
            languages.TryGetValue(language, out var tokens) && tokens.TryGetValue(token.TrimStart('$'), out var text) ? text : token;
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public List<CustomItem> Items { get; } = new List<CustomItem>();
        /// <summary>
        /// Keeps the item and its recipe and makes its prefab known; false for a missing prefab or a repeated name.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.ItemPrefab || Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            return true;
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        internal readonly Transform Holder;
        PrefabManager()
        {
            var holder = new GameObject("JotunnPrefabs");
            holder.SetActive(false);
            Holder = holder.transform;
        }
        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out var prefab) && prefab ? prefab : null;
        public void AddPrefab(GameObject prefab) => prefabs[prefab.name] = prefab;
        /// <summary>
        /// For the host: the game's prefabs now exist; makes them known and raises OnVanillaPrefabsAvailable.
        /// </summary>
        public void LoadVanillaPrefabs(IEnumerable<GameObject> vanilla)
        {
            foreach (var prefab in vanilla) AddPrefab(prefab);
            OnVanillaPrefabsAvailable?.Invoke();
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly CustomLocalization localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => localization;
    }
}
