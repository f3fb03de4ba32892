/*
 * Adds an optional bonus to another mod's overcharge regeneration while a specific shield is in
 * the local player's left hand. Start binds the percentage setting and calls TryPatch, then reruns
 * it on every assembly load, so the patch lands whenever the target type shows up, whichever mod
 * loads first. TryPatch patches the regeneration step and, when present, a HUD draw method and a
 * help text method; each patch checks Active and Bonus at call time. Stop detaches the load
 * handler and removes every patch this Harmony instance made.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

using BepInEx;
using BepInEx.Configuration;

using HarmonyLib;

using Jotunn.Managers;

using UnityEngine;

namespace Tallaza.ThorShield
{
    internal static class ShieldSynergy
    {
        private static Harmony harmony;
        private static ConfigEntry<float> bonus;
        private static BaseUnityPlugin plugin;
        /// <summary>
        /// Set before patching, so once a method passes the signature check, later assembly loads
        /// never try again, even if that attempt threw.
        /// </summary>
        private static bool patched;

        internal static void Start(BaseUnityPlugin owner)
        {
            plugin = owner;
            bonus = owner.Config.Bind("Synergy", "OverchargeRegenerationBonusPercent", 50f, new ConfigDescription("Extra Mjolnir overcharge regeneration while this shield is equipped. Does not bypass ability pauses or regeneration delay.", new AcceptableValueRange<float>(0f, 200f)));
            harmony = new Harmony("com.tallaza.thorshield.synergy");
            System.AppDomain.CurrentDomain.AssemblyLoad += Loaded;
            TryPatch();
        }

        private static void Loaded(object sender, System.AssemblyLoadEventArgs e) { TryPatch(); }

        /// <summary>
        /// Returns the method from the first loaded assembly that defines the type, or null while
        /// no assembly defines it.
        /// </summary>
        private static MethodInfo Find(string type, string name)
        {
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                var found = assembly.GetType(type, false);
                if (found != null) return AccessTools.Method(found, name);
            }
            return null;
        }

        private static void TryPatch()
        {
            if (patched) return;
            var step = Find("MyValheimMod.RegenerationRules", "Step");
            if (step == null) return;
            var parameters = step.GetParameters();
            // Guards the shape Regenerated relies on: a float result, and a float first argument
            // that it reads as the value before the step.
            if (step.ReturnType != typeof(float) || parameters.Length != 7 || parameters[0].ParameterType != typeof(float) || parameters[6].ParameterType != typeof(bool)) return;
            patched = true;
            try
            {
                harmony.Patch(step, postfix: new HarmonyMethod(typeof(ShieldSynergy), nameof(Regenerated)));
                var hud = Find("MyValheimMod.StormHud", "Draw");
                if (hud != null) harmony.Patch(hud, prefix: new HarmonyMethod(typeof(ShieldSynergy), nameof(Hud)));
                var help = Find("MyValheimMod.StormBalance", "HelpText");
                if (help != null) harmony.Patch(help, postfix: new HarmonyMethod(typeof(ShieldSynergy), nameof(Help)));
                Debug.Log("[ThorShield] Mjolnir regeneration synergy enabled.");
            }
            catch (System.Exception e)
            {
                // Removes whatever was already patched, so a failure part way through leaves none
                // of the three patches in place.
                harmony.UnpatchSelf();
                Debug.LogError("[ThorShield] Could not enable optional Mjolnir synergy: " + e);
            }
        }

        private static readonly FieldInfo LeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");

        private static bool Active()
        {
            var player = Player.m_localPlayer;
            if (!player || player.IsDead() || player.IsTeleporting()) return false;
            var left = LeftItem?.GetValue(player) as ItemDrop.ItemData;
            // A shield that uses durability counts only while its durability is above zero; one
            // without durability always counts.
            return left != null && left.m_dropPrefab && left.m_dropPrefab.name == "TallazaThorShield" && (!left.m_shared.m_useDurability || left.m_durability > 0f);
        }

        internal static string BonusText => Bonus.ToString("0.#");
        private static float Bonus => Mathf.Clamp(bonus.Value, 0f, 200f);

        private static void Regenerated(float __0, ref float __result)
        {
            if (!Active() || float.IsNaN(__0) || float.IsInfinity(__0) || __result <= __0) return;
            // Only the gain is scaled, then capped at 100: with input 40, result 50 and bonus 50,
            // the result becomes 40 + 10 × 1.5 = 55.
            __result = Mathf.Min(100f, __0 + (__result - __0) * (1f + Bonus / 100f));
        }

        private static void Hud(ref string __1)
        {
            if (!Active() || Bonus <= 0f) return;
            // The suffix goes onto the draw method's second argument only while the bonus applies
            // and is above zero.
            __1 += " | ESCUDO +" + BonusText + "% REGEN";
        }

        private static void Help(ref string __result)
        {
            // The help text always shows the bonus and reports whether it is active at that
            // moment.
            __result += "\n\n<b>ESCUDO DE THOR</b>\nEquipado na mao: +" + BonusText + "% de regeneracao de sobrecarga. Respeita a espera e as pausas dos poderes. Bonus " + (Active() ? "ATIVO" : "INATIVO") + ".";
        }

        internal static void Stop()
        {
            System.AppDomain.CurrentDomain.AssemblyLoad -= Loaded;
            harmony?.UnpatchSelf();
            plugin = null;
        }
    }
}
