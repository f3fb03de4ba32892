/*
 * Hooks a regeneration step that is looked up by name in any loaded assembly, and adds a
 * configurable bonus while the local player wears an intact helmet with a specific prefab name.
 * Start binds the setting, caches the helmet field and tries to patch, retrying on each later
 * assembly load until the step is found. A prefix and a first-priority postfix record the gain the
 * step produced. A last-priority postfix passes that recorded gain to HelmetRegenRules.Apply. HUD
 * and help-text hooks append status text when those methods exist.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tallaza.ThorHelmet
{
    internal static class HelmetSynergy
    {
        private static Harmony? harmony;
        private static ConfigEntry<float>? bonus;
        private static FieldInfo? helmet;
        private static bool patched;
        /// <summary>
        /// Clamped to the same 0–200 range as the rules, and usable only after Start has bound the
        /// setting.
        /// </summary>
        internal static string BonusText => Mathf.Clamp(bonus!.Value, 0f, 200f).ToString("0.#");

        internal static void Start(BaseUnityPlugin owner)
        {
            bonus = owner.Config.Bind("Synergy", "OverchargeRegenerationBonusPercent", 25f,
                new ConfigDescription("Bônus percentual de regeneração de sobrecarga do Mjölnir enquanto equipado e com durabilidade. Soma ao bônus do escudo; respeita a espera e as pausas dos poderes.",
                new AcceptableValueRange<float>(0f, 200f)));
            helmet = typeof(Humanoid).GetField("m_helmetItem", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!;
            harmony = new Harmony("com.tallaza.thorhelmet.synergy");
            AppDomain.CurrentDomain.AssemblyLoad += Loaded;
            TryPatch();
        }
        private static void Loaded(object? sender, AssemblyLoadEventArgs e) => TryPatch();
        private static MethodInfo? Find(string type, string name)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type? t = a.GetType(type, false);
                if (t != null) return AccessTools.Method(t, name);
            }
            return null;
        }
        private static void TryPatch()
        {
            if (patched) return;
            MethodInfo? step = Find("MyValheimMod.RegenerationRules", "Step");
            if (step == null) return;
            ParameterInfo[] p = step.GetParameters();
            // Requires a float return, six float parameters and a final bool; the hooks below
            // treat the first float as the value before the step.
            if (step.ReturnType != typeof(float) || p.Length != 7 || p.Take(6).Any(x => x.ParameterType != typeof(float)) || p[6].ParameterType != typeof(bool) || helmet == null)
            {
                Debug.LogWarning("[ThorHelmet] API de regeneração incompatível; bônus desativado.");
                return;
            }
            // Set before patching, so a throw during patching is not retried on later loads.
            patched = true;
            try
            {
                harmony!.Patch(step,
                    prefix: new HarmonyMethod(typeof(HelmetSynergy), nameof(Begin)),
                    postfix: new HarmonyMethod(typeof(HelmetSynergy), nameof(Capture)) { priority = Priority.First });

                // Runs after the other postfixes, including the shield's, but uses the gain
                // captured before them, so each bonus comes from the same raw gain and they add
                // together.
                harmony.Patch(step, postfix: new HarmonyMethod(typeof(HelmetSynergy), nameof(Apply))
                { priority = Priority.Last, after = new[] { "com.tallaza.thorshield.synergy" } });

                MethodInfo? hud = Find("MyValheimMod.StormHud", "Draw");
                if (hud != null) harmony.Patch(hud, prefix: new HarmonyMethod(typeof(HelmetSynergy), nameof(Hud)));

                MethodInfo? help = Find("MyValheimMod.StormBalance", "HelpText");
                if (help != null) harmony.Patch(help, postfix: new HarmonyMethod(typeof(HelmetSynergy), nameof(Help)));

                Debug.Log("[ThorHelmet] Bônus de regeneração integrado ao Mjölnir: +" + BonusText + "%, aditivo ao escudo.");
            }
            catch (Exception error)
            {
                // Removes every patch under this id, including any applied before the failure.
                harmony!.UnpatchSelf();
                Debug.LogError("[ThorHelmet] Falha na integração opcional: " + error);
            }
        }
        private static bool Active()
        {
            Player? local = Player.m_localPlayer;
            if (!local || local.IsDead() || local.IsTeleporting()) return false;
            // The helmet is read from the cached field, and its durability counts only when the
            // item uses durability.
            ItemDrop.ItemData? item = helmet?.GetValue(local) as ItemDrop.ItemData;
            return item != null && item.m_dropPrefab &&
                   item.m_dropPrefab!.name == "TallazaThorHelmet" &&
                   (!item.m_shared.m_useDurability || item.m_durability > 0f);
        }
        private static void Begin(out float __state) => __state = 0f;
        /// <summary>
        /// Example: the value enters at 40 and the step returns 50, so 10 is stored; no rise stores
        /// 0, which makes Apply leave the result unchanged.
        /// </summary>
        private static void Capture(float __0, float __result, ref float __state)
            => __state = __result > __0 ? __result - __0 : 0f;
        private static void Apply(float __0, ref float __result, float __state)
        {
            if (Active()) __result = HelmetRegenRules.Apply(__0, __result, __state, bonus!.Value);
        }
        private static void Hud(ref string __1)
        {
            // __1 is the draw method's second argument; the tag is appended only while the bonus
            // is active.
            if (Active()) __1 += " | CAPACETE +" + BonusText + "% REGEN";
        }
        private static void Help(ref string __result)
        {
            __result += "\n\n<b>CAPACETE DE THOR</b>\nEquipado e com durabilidade: +" + BonusText +
                "% de regeneração de sobrecarga. Soma ao escudo; respeita a espera e as pausas dos poderes. Bônus " +
                (Active() ? "ATIVO" : "INATIVO") + ".";
        }
        internal static void Stop() { AppDomain.CurrentDomain.AssemblyLoad -= Loaded; harmony?.UnpatchSelf(); }
    }
}
