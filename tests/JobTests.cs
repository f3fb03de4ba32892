/*
 * Checks the Thor equipment plugins end to end on the stub engine. Session is shared by every test
 * through xUnit's class fixture: it starts the hammer mod and the Thor plugins with BepInEx's
 * Chainloader, then loads the game's prefabs, so all tests read the same prefabs and config
 * entries. Each test equips items on the local player through Equip, which records them so that
 * Dispose can unequip them after that test. Time advances only through Frames, which drives
 * PlayerLoop. DeclarationOrder runs the tests top to bottom, which keeps the unloading test, which
 * destroys the plugins, last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using MyValheimMod;
using Tallaza.ThorArmor;
using Tallaza.ThorCape;
using Tallaza.ThorHelmet;
using Tallaza.ThorShield;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tallaza.Tests;

/// <summary>
/// The game as the example joins it, once for all the job tests: the hammer mod and Tallaza.dll
/// loaded by the Chainloader with the shipped placeholders, then the game's content.
/// </summary>
public sealed class Session
{
    /// <summary>
    /// The plugins start before the prefabs are loaded, so they are already waiting when the
    /// prefabs arrive; both Start calls share one fresh temporary folder for their config files.
    /// </summary>
    public Session()
    {
        var config = Directory.CreateTempSubdirectory("tallaza").FullName;
        Chainloader.Start(typeof(MjolnirPlugin).Assembly.Location, config);
        Chainloader.Start(typeof(ThorArmorPlugin).Assembly.Location, config);
        PrefabManager.Instance.LoadVanillaPrefabs(GameContent.Create());
    }
}

/// <summary>
/// Runs a class's tests in the order they are written, so that unloading comes last.
/// </summary>
public sealed class DeclarationOrder : ITestCaseOrderer
{
    /// <summary>
    /// A type's method tokens follow declaration order, so sorting by them restores the source
    /// order; the cases of one theory share a token and, because OrderBy is stable, keep the order
    /// xUnit gave them.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(c => ((IReflectionMethodInfo)c.TestMethod.Method).MethodInfo.MetadataToken);
}

/// <summary>
/// xUnit finds the orderer through these two strings, its full type name and its assembly name, so
/// both must follow any rename.
/// </summary>
[TestCaseOrderer("Tallaza.Tests.DeclarationOrder", "Tallaza.Tests")]
public sealed class JobTests : IClassFixture<Session>, IDisposable
{
    /// <summary>
    /// The bone order every skinned part must have, one name per line, read once from the test
    /// output folder.
    /// </summary>
    static readonly string[] BoneNames = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "ThorArmor_Bones.txt"));
    static Player Player => Player.m_localPlayer;
    /// <summary>
    /// xUnit creates a new JobTests for each test and disposes it afterwards, so this list holds
    /// only the current test's items.
    /// </summary>
    readonly List<ItemDrop.ItemData> worn = new();

    ItemDrop.ItemData Equip(string id, int quality = 1)
    {
        // Shared data and drop prefab come from the prefab of that id; durability 100 keeps the
        // piece intact for rules that count durability.
        var item = new ItemDrop.ItemData { m_shared = Shared(id), m_dropPrefab = Prefab(id), m_quality = quality, m_durability = 100 };
        Player.EquipItem(item); worn.Add(item);
        return item;
    }
    public void Dispose() { foreach (var item in worn) Player.UnequipItem(item); }

    static GameObject Prefab(string id) => PrefabManager.Instance.GetPrefab(id);
    static ItemDrop.ItemData.SharedData Shared(string id) => Prefab(id).GetComponent<ItemDrop>().m_itemData.m_shared;
    /// <summary>
    /// If the section and key are not found, entry stays null and reading Value throws, which fails
    /// the test.
    /// </summary>
    static T Setting<T>(string guid, string section, string key) { Chainloader.PluginInfos[guid].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry); return entry.Value; }
    /// <summary>
    /// Searches depth first: the transform itself, then each child's subtree in order; the first
    /// match wins, and null means no match anywhere below.
    /// </summary>
    static Transform Find(Transform t, string name) => t.name == name ? t : t.Cast<Transform>().Select(c => Find(c, name)).FirstOrDefault(f => f != null);
    /// <summary>
    /// Compares by distance, so 1e-4 bounds the whole difference vector rather than each axis.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, expected + " != " + actual);
    /// <summary>
    /// Counts t itself as under root, so a bone that is the root also passes.
    /// </summary>
    static bool Under(Transform t, Transform root) { for (; t != null; t = t.parent) if (t == root) return true; return false; }
    /// <summary>
    /// Each frame lasts 1/60 s, so Time.time grows by count/60; for example, 10 frames add about
    /// 0.1667.
    /// </summary>
    static void Frames(int count) { for (int i = 0; i < count; i++) PlayerLoop.Frame(1 / 60f); }

    /// <summary>
    /// For each armour prefab this checks its skinned parts, their bones, its material and its
    /// recipe, and then checks that the native item of the same slot is unchanged.
    /// </summary>
    [Theory]
    [InlineData("TallazaThorChest", "ArmorIronChest", "_Chest", "ThorArmor_Underlayer", 24, "ThorChest_Skinned ThorGlove_Left ThorGlove_Right")]
    [InlineData("TallazaThorLegwear", "ArmorIronLegs", "_Legs", "ThorLegwear_Underlayer", 20, "ThorSkirt_Skinned ThorBoots_Skinned")]
    public void ArmourIsSkinnedToTheResolvedBonesOverItsUnderlayer(string id, string native, string body, string underlayer, int blackMetal, string parts)
    {
        var skin = Prefab(id).transform.Find("attach_skin");
        var renderers = skin.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // The renderer names, in hierarchy order, must equal the data row's space-separated list,
        // so a missing, extra or reordered part fails.
        Assert.Equal(parts, string.Join(" ", renderers.Select(r => r.name)));
        Assert.All(renderers, r =>
        {
            Assert.Equal(BoneNames, r.bones.Select(b => b.name));
            Assert.All(r.bones, b => Assert.True(Under(b, skin)));
            Assert.Same(skin.Find("Hips"), r.rootBone);
        });
        Assert.Empty(skin.GetComponentsInChildren<LODGroup>(true));
        var armour = Shared(id).m_armorMaterial;
        // The body slot, such as _ChestTex, holds the underlayer texture, and the metal slot, such
        // as _ChestMetal, holds the engine's black texture.
        Assert.Equal(underlayer, armour.GetTexture(body + "Tex").name);
        Assert.Same(Texture2D.blackTexture, armour.GetTexture(body + "Metal"));
        var recipe = ItemManager.Instance.Items.Single(i => i.ItemPrefab.name == id).ItemConfig;
        // One tuple checks station, station level and the first requirement together; the chest
        // row expects 24 BlackMetal and the legwear row 20.
        Assert.Equal(("forge", 3, "BlackMetal", blackMetal), (recipe.CraftingStation, recipe.MinStationLevel, recipe.Requirements[0].Item, recipe.Requirements[0].Amount));
        Assert.Null(Shared(native).m_armorMaterial.GetTexture(body + "Tex"));
        Assert.Equal("$item_" + native.ToLowerInvariant(), Shared(native).m_name);
        Assert.Single(Prefab(native).GetComponentsInChildren<LODGroup>(true));
    }

    [Fact]
    public void HelmetIsFittedFromTheNativeBoundsTheFitFileAndTheSettings()
    {
        const string helmet = "com.tallaza.thorhelmet";
        var visual = Prefab("TallazaThorHelmet").transform.Find("attach").Find("TallazaThorHelmetVisual");
        var native = Prefab("HelmetIron").GetComponentInChildren<MeshRenderer>(true).localBounds;
        var fit = JsonUtility.FromJson<ThorHelmetPlugin.FitMetadata>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ThorHelmet_Fit.json")));
        // On each axis the scale is native size over fit size, times the Scale setting; a native
        // height of 0.3, a fit height of 0.6 and a setting of 1 give 0.5.
        var scale = Vector3.Scale(new Vector3(native.size.x / fit.size.x, native.size.y / fit.size.y, native.size.z / fit.size.z), Setting<Vector3>(helmet, "Visual", "Scale"));
        Near(scale, visual.localScale);
        // The scaled fit centre is moved onto the native centre, then shifted by Offset; with
        // native y 1.7, fit y 0.2 and scale 0.5, that gives 1.7 - 0.1 = 1.6 plus the offset.
        Near(native.center - Vector3.Scale(fit.center, scale) + Setting<Vector3>(helmet, "Visual", "Offset"), visual.localPosition);
        Assert.Equal("ThorHelmet_AgedBronze", visual.Find("ThorHelmet_VikingWings").GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.Same(Texture2D.whiteTexture, visual.Find("ThorHelmet_GoldTrim").GetComponent<MeshRenderer>().sharedMaterial.mainTexture);
        Assert.NotNull(visual.GetComponent<HelmetEyes>());
        var shared = Shared("TallazaThorHelmet");
        Assert.Equal((26f, 2f, 4, true, 1200f), (shared.m_armor, shared.m_armorPerLevel, shared.m_maxQuality, shared.m_useDurability, shared.m_maxDurability));
        Assert.Equal((ItemDrop.ItemData.HelmetHairType.Default, ItemDrop.ItemData.HelmetHairType.Default), (shared.m_helmetHideHair, shared.m_helmetHideBeard));
    }

    [Fact]
    public void CapeTakesTheShoulderSlotWithoutTheSetBonus()
    {
        var cape = Prefab("TallazaThorCape").transform;
        var shared = Shared("TallazaThorCape");
        // The cape is a shoulder item with an empty set name, set size 0 and no set effect, so it
        // counts toward no set bonus.
        Assert.Equal((ItemDrop.ItemData.ItemType.Shoulder, "", 0, (StatusEffect)null), (shared.m_itemType, shared.m_setName, shared.m_setSize, shared.m_setStatusEffect));
        // The cape prefab must have exactly one child, attach_skin, stored inactive.
        var skin = Assert.Single(cape.Cast<Transform>());
        Assert.Equal(("attach_skin", false), (skin.name, skin.gameObject.activeSelf));
        Assert.NotNull(skin.GetComponent<CapeMotion>());
        var part = skin.GetComponentInChildren<SkinnedMeshRenderer>(true);
        Assert.Equal(("ThorCape_Skinned", "ThorCape"), (part.name, part.sharedMesh.name));
        Assert.Equal(BoneNames, part.bones.Select(b => b.name));
        Assert.Same(Prefab("ArmorIronChest").GetComponentInChildren<SkinnedMeshRenderer>(true).rootBone, part.rootBone);
    }

    [Fact]
    public void ShieldFollowsItsStyleVisualAndBalanceSettings()
    {
        const string shield = "com.tallaza.thorshield";
        var visual = Prefab("TallazaThorShield").transform.Find("attach").Find("TallazaThorShieldVisual");
        var mesh = visual.GetComponent<MeshFilter>().sharedMesh;
        Assert.True(Setting<bool>(shield, "Style", "LowPoly"));
        // The mesh must hold twice the Int32 stored at byte offset 8 of the shipped low-poly file;
        // this expectation depends on the LowPoly setting checked just above.
        Assert.Equal(2 * BitConverter.ToInt32(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "ThorShield_LowPoly.meshbin")), 8), mesh.vertexCount);
        var texture = visual.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
        int resolution = Setting<int>(shield, "Style", "PixelResolution");
        Assert.Equal((resolution, resolution, FilterMode.Point), (texture.width, texture.height, texture.filterMode));
        // The scale is uniform: DiameterMeters divided by the mesh's height; a diameter of 0.8 on
        // a mesh 1.6 tall gives 0.5 on each axis.
        Near(Vector3.one * (Setting<float>(shield, "Visual", "DiameterMeters") / mesh.bounds.size.y), visual.localScale);
        var shared = Shared("TallazaThorShield");
        Assert.Equal((Setting<float>(shield, "Balance", "BlockArmor"), Setting<float>(shield, "Balance", "BlockArmorPerQuality"), Setting<float>(shield, "Balance", "ParryMultiplier")), (shared.m_blockPower, shared.m_blockPowerPerLevel, shared.m_timedBlockBonus));
        var back = visual.Find("SolidBackPlate").GetComponent<MeshFilter>().sharedMesh;
        // The back plate's half width must be 94% of the shield mesh's half width, to four decimal
        // places.
        Assert.Equal(mesh.bounds.extents.x * .94f, back.bounds.extents.x, 4);
        Assert.NotNull(visual.GetComponent<ShieldRunes>());
    }

    [Fact]
    public void WornArmourTakesTheWearersBonesInTheFilesOrderAndHidesAPartMissingOne()
    {
        var body = Player.GetComponentInChildren<SkinnedMeshRenderer>();
        Equip("TallazaThorChest");
        Frames(1);
        var foot = body.bones.Single(b => b.name == "LeftFoot");
        // Renaming LeftFoot before the legwear's frame makes that bone unresolvable for the
        // legwear only. The chest was resolved a frame earlier, and the name is restored after the
        // frame.
        foot.name = "Missing";
        Equip("TallazaThorLegwear");
        Frames(1);
        foot.name = "LeftFoot";
        // Worn parts sit under copies of attach_skin that are direct children of the player and
        // carry the stub's (Clone) suffix; the chest's three parts come before the legwear's two.
        var parts = Player.transform.Cast<Transform>().Where(t => t.name == "attach_skin(Clone)").SelectMany(t => t.GetComponentsInChildren<SkinnedMeshRenderer>(true)).ToArray();
        Assert.Equal(5, parts.Length);
        Assert.All(parts.Take(3), r =>
        {
            Assert.True(r.enabled);
            Assert.Equal(BoneNames, r.bones.Select(b => b.name));
            Assert.All(r.bones, b => Assert.Contains(b, body.bones));
        });
        // Both legwear parts end disabled; every part lists all of BoneNames, so each one needs
        // LeftFoot.
        Assert.All(parts.Skip(3), r => Assert.False(r.enabled));
    }

    [Fact]
    public void ThunderLordAddsSixOnlyWithAllThreePiecesWornWithDurability()
    {
        Equip("TallazaThorHelmet");
        var chest = Equip("TallazaThorChest");
        Assert.Equal(46f, Player.GetBodyArmor());
        Equip("TallazaThorLegwear");
        // With all three pieces the total is 72, which includes the set bonus.
        Assert.Equal(72f, Player.GetBodyArmor());
        chest.m_durability = 0;
        // A chest at zero durability lowers the total by exactly six, to 66, which removes only
        // the bonus.
        Assert.Equal(66f, Player.GetBodyArmor());
    }

    [Fact]
    public void EyesAndRunesPulseWithTheHammerModsIntensityChargePowerAndHammer()
    {
        var hammer = MjolnirPlugin.Active;
        hammer.Storm.Meter.Fraction = .5f; hammer.Flight = true;
        Equip(MjolnirPlugin.HammerId, 3); Equip("TallazaThorHelmet"); Equip("TallazaThorShield");
        Frames(10);
        // The shared hammer state is reset before the asserts, so a failing assert cannot leave it
        // changed for later tests; no frame runs after the reset.
        hammer.Storm.Meter.Fraction = 0; hammer.Flight = false;
        float intensity = Setting<float>("com.myvalheimmod.mjolnir", "Effects", "RuneIntensity");
        // Reads the red channel of the named glow material's _Color, searched for anywhere under
        // the player.
        float Glow(string name) => Find(Player.transform, name).GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color").r;
        // The expected gain uses the last frame's Time.time and the state during the frames: the
        // mod's intensity, half charge, hammer quality 3 and flight on.
        Assert.Equal(HelmetPulseRules.Gain(Time.time, intensity, .5f, 3, true), Glow("ThorHelmet_EyeGlow"), 4);
        Assert.Equal(ShieldRunePulseRules.Gain(Time.time, intensity, .5f, 3, true), Glow("ThorShield_RuneGlow"), 4);
    }

    [Fact]
    public void CapeMovesItsHemAndNotItsTopAsTheWearerWalksAndTurns()
    {
        Equip("TallazaThorCape");
        var t = Player.transform;
        // Each of the 60 frames moves 0.05 along the current facing and turns 1.5 degrees about y,
        // for 3 units walked and a 90 degree turn in one second.
        for (int i = 0; i < 60; i++)
        {
            t.position += t.forward * .05f;
            t.rotation = Quaternion.Euler(0, 1.5f, 0) * t.rotation;
            Frames(1);
        }
        var mesh = Find(t, "ThorCape_Skinned").GetComponent<SkinnedMeshRenderer>().sharedMesh;
        Vector3[] rest = mesh.copiedFrom.vertices, now = mesh.vertices;
        // At least one hem vertex must exist, so the loop below checks some movement.
        Assert.Contains(rest, v => v.y <= .53f);
        // Vertices at or above 1.6 must stay within 1e-4 of rest, those at or below 0.53 must move
        // more than 0.01, and those in between are not checked.
        for (int i = 0; i < rest.Length; i++)
            if (rest[i].y >= 1.6f) Near(rest[i], now[i]);
            else if (rest[i].y <= .53f) Assert.True((now[i] - rest[i]).magnitude > .01f);
    }

    [Fact]
    public void RegenSynergyAddsHalfForTheShieldAndAQuarterForTheHelmetToTheGain()
    {
        // Only before and paused vary, so from 40 the base gain is 10 and the result is 50.
        static float Step(float before, bool paused = false) => RegenerationRules.Step(before, 100, 10, 1, 5, 2, paused);
        Assert.Equal(50f, Step(40));
        Assert.Contains("Bonus INATIVO", StormBalance.HelpText());
        var shield = Equip("TallazaThorShield");
        // The shield adds half of the base gain: 40 + 10 × 1.5 = 55.
        Assert.Equal(55f, Step(40));
        Equip("TallazaThorHelmet");
        // The helmet's quarter is added to the shield's half rather than multiplied with it: 40 +
        // 10 × 1.75 = 57.5.
        Assert.Equal(57.5f, Step(40));
        // 90 + 17.5 would pass 100, so the result stops at 100.
        Assert.Equal(100f, Step(90));
        Assert.Equal(40f, Step(40, true));
        Assert.Contains("X | ESCUDO +50% REGEN | CAPACETE +25% REGEN]", StormHud.Draw(57.5f, "X"));
        Assert.DoesNotContain("INATIVO", StormBalance.HelpText());
        Player.UnequipItem(shield);
        // With the helmet alone: 40 + 10 × 1.25 = 52.5.
        Assert.Equal(52.5f, Step(40));
        Assert.DoesNotContain("ESCUDO", StormHud.Draw(52.5f, "X"));
    }

    [Fact]
    public void UnloadingRemovesThePatchesAndTheHandlers()
    {
        Equip("TallazaThorHelmet"); Equip("TallazaThorChest"); Equip("TallazaThorLegwear"); Equip("TallazaThorShield");
        Assert.Equal(72f, Player.GetBodyArmor());
        // A second instance of each plugin waits for the game's prefabs, which do not come again.
        var plugins = Chainloader.PluginInfos.Values.Select(i => (Component)i.Instance).ToList();
        // ToList takes a snapshot first, because adding to plugins while enumerating it would
        // throw; each new instance is awakened at once, since its new game object is active.
        plugins.AddRange(plugins.Select(p => new GameObject("again").AddComponent(p.GetType())).ToList());
        // The stub destroys at once, so the checks below already see each plugin's OnDestroy
        // effects.
        foreach (var plugin in plugins) UnityEngine.Object.Destroy(plugin.gameObject);
        // The bonus of six is gone while the pieces stay worn.
        Assert.Equal(66f, Player.GetBodyArmor());
        // Gives 50 with no regen bonus, although the shield and helmet are still worn.
        Assert.Equal(50f, RegenerationRules.Step(40, 100, 10, 1, 5, 2, false));
        Assert.DoesNotContain("REGEN", StormHud.Draw(50, "X"));
        Assert.DoesNotContain("THOR", StormBalance.HelpText());
        // The static event must be left with no handlers, including any from the second instances
        // that never received prefabs.
        Assert.Null(typeof(PrefabManager).GetField("OnVanillaPrefabsAvailable", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
    }
}
