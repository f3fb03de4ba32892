// Stand-in for the game's own types: characters, items and the equipment a character shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : UnityEngine.Object
{
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public bool IsDead() => m_health <= 0f;
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_leftItem, m_rightItem;

    ref ItemDrop.ItemData Slot(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Helmet: return ref m_helmetItem;
            case ItemDrop.ItemData.ItemType.Chest: return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs: return ref m_legItem;
            case ItemDrop.ItemData.ItemType.Shoulder: return ref m_shoulderItem;
            case ItemDrop.ItemData.ItemType.Shield: return ref m_leftItem;
            default: return ref m_rightItem;
        }
    }
    /// <summary>
    /// Wears the item in the slot of its type, taking off what was there.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        ref var slot = ref Slot(item.m_shared.m_itemType);
        if (slot != null) UnequipItem(slot);
        slot = item;
        GetComponent<VisEquipment>()?.Show(item);
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item)
    {
        ref var slot = ref Slot(item.m_shared.m_itemType);
        if (slot != item) return;
        slot = null;
        GetComponent<VisEquipment>()?.Hide(item);
    }
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_teleporting;
    public bool IsTeleporting() => m_teleporting;
    /// <summary>
    /// The armour of the worn helmet, chest, legs and shoulder item at their quality.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor() => new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem }.Where(i => i != null).Sum(i => i.m_shared.m_armor + i.m_shared.m_armorPerLevel * (i.m_quality - 1));
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public float m_durability = 100f;
        public int m_quality = 1;

        public enum ItemType { OneHandedWeapon = 3, Shield = 5, Helmet = 6, Chest = 7, Legs = 11, Shoulder = 17 }
        public enum HelmetHairType { Default = 0, Hidden = 1 }

        [Serializable]
        public class HelmetHairSettings
        {
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public Material m_armorMaterial;
            public float m_armor, m_armorPerLevel, m_weight = 1f, m_movementModifier;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public HelmetHairType m_helmetHideHair, m_helmetHideBeard;
            public List<HelmetHairSettings> m_helmetHairSettings = new List<HelmetHairSettings>(), m_helmetBeardSettings = new List<HelmetHairSettings>();
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public float m_blockPower, m_blockPowerPerLevel, m_timedBlockBonus = 1.5f, m_deflectionForce, m_deflectionForcePerLevel;
        }
    }
}

/// <summary>
/// Shows what a character wears: an item's attach_skin children are copied under the character and
/// skinned to its body; its attach child goes to the joint of its slot.
/// </summary>
public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_helmet, m_leftHand, m_rightHand;
    readonly Dictionary<ItemDrop.ItemData, List<GameObject>> m_shown = new Dictionary<ItemDrop.ItemData, List<GameObject>>();

    internal void Show(ItemDrop.ItemData item)
    {
        var shown = m_shown[item] = new List<GameObject>();
        foreach (Transform child in item.m_dropPrefab.transform)
        {
            if (child.name.StartsWith("attach_skin", StringComparison.Ordinal))
            {
                var copy = Instantiate(child.gameObject, transform);
                foreach (var renderer in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true)) { renderer.bones = m_bodyModel.bones; renderer.rootBone = m_bodyModel.rootBone; }
                copy.SetActive(true); shown.Add(copy);
            }
            else if (child.name == "attach")
            {
                var type = item.m_shared.m_itemType;
                var copy = Instantiate(child.gameObject, type == ItemDrop.ItemData.ItemType.Helmet ? m_helmet : type == ItemDrop.ItemData.ItemType.Shield ? m_leftHand : m_rightHand);
                copy.SetActive(true); shown.Add(copy);
            }
        }
    }
    internal void Hide(ItemDrop.ItemData item)
    {
        if (!m_shown.TryGetValue(item, out var shown)) return;
        foreach (var copy in shown) Destroy(copy);
        m_shown.Remove(item);
    }
}
