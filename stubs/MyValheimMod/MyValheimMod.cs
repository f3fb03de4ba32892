// Stand-in for the hammer mod that the helmet and shield integrate with (types under MyValheimMod),
// written from what they call: its plugin with its storm, powers and hammer item, its overcharge
// regeneration step, its HUD line and its help text.
using System;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace MyValheimMod
{
    [BepInPlugin("com.myvalheimmod.mjolnir", "Mjolnir", "1.0.0")]
    public sealed class MjolnirPlugin : BaseUnityPlugin
    {
        public const string HammerId = "Mjolnir";
        public static MjolnirPlugin Active;
        public readonly Storm Storm = new Storm();
        public readonly Wings Wings = new Wings();
        public readonly Strike Strike = new Strike();
        public bool Flight;

        void Awake()
        {
            Active = this;
            Config.Bind("Effects", "RuneIntensity", 3f, new ConfigDescription("Brilho das runas do martelo.", new AcceptableValueRange<float>(.5f, 5f)));
            PrefabManager.OnVanillaPrefabsAvailable += AddHammer;
        }
        void AddHammer()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddHammer;
            var hammer = new GameObject(HammerId);
            hammer.SetActive(false);
            var shared = hammer.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = HammerId; shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon; shared.m_maxQuality = 4;
            PrefabManager.Instance.AddPrefab(hammer);
        }
        void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddHammer;
            if (Active == this) Active = null;
        }
        public static bool IsMjolnir(ItemDrop.ItemData item) => item != null && item.m_dropPrefab && item.m_dropPrefab.name == HammerId;
    }

    public sealed class Storm
    {
        public readonly Meter Meter = new Meter();
    }

    public sealed class Meter
    {
        public float Fraction;
    }

    public sealed class Wings
    {
        public bool Active;
    }

    public sealed class Strike
    {
        public bool Casting;
    }

    public static class RegenerationRules
    {
        /// <summary>
        /// One regeneration step of the overcharge: nothing during the delay after it was spent or
        /// while a power pauses it; otherwise it gains perSecond over deltaTime, up to maximum.
        /// </summary>
        public static float Step(float overcharge, float maximum, float perSecond, float deltaTime, float sinceSpent, float delay, bool paused)
        {
            if (paused || sinceSpent < delay || overcharge >= maximum) return overcharge;
            return Math.Min(maximum, overcharge + perSecond * deltaTime);
        }
    }

    public static class StormHud
    {
        /// <summary>
        /// The HUD line for the overcharge, under its label.
        /// </summary>
        public static string Draw(float overcharge, string label) => "[" + label + "] " + overcharge.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "/100";
    }

    public static class StormBalance
    {
        public static string HelpText() => "<b>MJÖLNIR</b>\nA sobrecarga regenera depois da espera, até o máximo; os poderes pausam a regeneração.";
    }
}
