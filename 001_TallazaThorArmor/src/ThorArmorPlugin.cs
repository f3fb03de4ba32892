/*
 * Adds a craftable chest armor item whose visuals are custom skinned meshes and textures loaded
 * from files beside the plugin, and adds a three-piece set bonus to body armor. Awake starts the
 * armor patch and adds translations. It then reads the bone list, meshes and textures, and
 * subscribes Register to the vanilla-prefabs event. Register clones the iron chest prefab and
 * replaces the renderers under attach_skin with three skinned parts bound by name to the clone's
 * skeleton. It then swaps the body underlayer material and hands the item to ItemManager.
 * ArmorRigCheck re-binds bones by name on equipped instances, and ThunderSet patches body armor
 * for the set bonus.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Tallaza.ThorArmor
{
    [BepInPlugin("com.tallaza.thorarmor", "Peitoral de Thor — Tallaza", "0.3.2")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class ThorArmorPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the new prefab name and as the chest prefab name ThunderSet looks for, so both
        /// stay in step.
        /// </summary>
        public const string ItemId = "TallazaThorChest";
        /// <summary>
        /// Static so ArmorRigCheck and ThunderSet, which are not plugin instances, can write to
        /// this plugin's log.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Filled in Awake and consumed in Register; each mesh must have exactly one bindpose per
        /// entry of boneNames.
        /// </summary>
        private Mesh chest, left, right;
        private Texture2D chestTexture, gloveTexture, underlayer;
        private Sprite icon;
        /// <summary>
        /// Line i names the native bone that bindpose i and bone-weight index i refer to, so the
        /// file order must match the mesh files.
        /// </summary>
        private string[] boneNames;
        /// <summary>
        /// Set only after ItemManager accepts the item; Register returns at once when it is already
        /// true.
        /// </summary>
        private bool registered;

        private void Awake()
        {
            Log = Logger;
            // The patch is applied before any asset loading, so the set bonus is active even if
            // the steps below fail.
            ThunderSet.Start();
            // The same dictionary is registered for English and Portuguese, so both languages show
            // this text for the $ tokens used in Register.
            var english = new Dictionary<string, string> { { "tallaza_thorchest_name", "Peitoral de Thor" }, { "tallaza_thorchest_description", "Peitoral e manoplas de ferro escuro com detalhes dourados.\n\nSenhor do Trovão (3 peças): +6 de armadura total com capacete, peitoral e saia com botas equipados e com durabilidade.\n\nCriado por Tallaza." } }; var localization = LocalizationManager.Instance.GetLocalization(); string loc = "English"; localization.AddTranslation(ref loc, english); var portuguese = LocalizationManager.Instance.GetLocalization(); loc = "Portuguese"; portuguese.AddTranslation(ref loc, english);
            try {
                // Every asset path below is resolved against the folder that holds the plugin
                // assembly.
                string folder = Path.GetDirectoryName(Info.Location);
                boneNames = File.ReadAllLines(Path.Combine(folder, "ThorArmor_Bones.txt"));
                chest = LoadMesh(Path.Combine(folder, "ThorChest.skinbin"));
                left = LoadMesh(Path.Combine(folder, "ThorGloveLeft.skinbin"));
                right = LoadMesh(Path.Combine(folder, "ThorGloveRight.skinbin"));
                // The three meshes share one bone list, so each must have the same bindpose count
                // as the list (for example 50 names needs 50 bindposes in every file).
                if (chest.bindposes.Length != boneNames.Length || left.bindposes.Length != boneNames.Length || right.bindposes.Length != boneNames.Length) throw new InvalidDataException("Lista de ossos incompatível.");
                chestTexture = LoadTexture(Path.Combine(folder, "ThorChest_BaseColor.png"));
                gloveTexture = LoadTexture(Path.Combine(folder, "ThorGloves_BaseColor.png"));
                underlayer = LoadTexture(Path.Combine(folder, "ThorArmor_Underlayer.png"));
                var sourceIcon = LoadTexture(Path.Combine(folder, "ThorArmor_Icon.png"));
                // Uses the whole texture as the sprite, pivoted at its centre with 100 pixels per
                // unit.
                icon = Sprite.Create(sourceIcon, new Rect(0, 0, sourceIcon.width, sourceIcon.height), new Vector2(.5f, .5f), 100);
                // Registration waits for vanilla prefabs because it clones ArmorIronChest. Any
                // exception earlier in this block skips this line, so no item is ever registered.
                PrefabManager.OnVanillaPrefabsAvailable += Register;
                Logger.LogInfo("Peitoral e luvas preparados; aguardando registro nativo.");
            } catch (Exception e) { Logger.LogError("Falha ao preparar o Peitoral de Thor: " + e); }
        }

        private void Register()
        {
            if (registered) return;
            // Declared outside the try so the catch can destroy a half-built prefab.
            GameObject clone = null;
            try {
                // Each requirement gives the item, base amount, extra amount per upgrade level and
                // whether it is recovered; crafting needs a forge at level 3 or higher.
                var config = new ItemConfig { Name = "$tallaza_thorchest_name", Description = "$tallaza_thorchest_description", Icon = icon, Enabled = true, Amount = 1, CraftingStation = "forge", RepairStation = "forge", MinStationLevel = 3, Requirements = new[] { new RequirementConfig("BlackMetal", 24, 8, true), new RequirementConfig("Silver", 12, 4, true), new RequirementConfig("Thunderstone", 2, 0, true), new RequirementConfig("YmirRemains", 4, 1, true) } };
                var custom = new CustomItem(ItemId, "ArmorIronChest", config);
                clone = custom.ItemPrefab;
                if (!clone) throw new InvalidOperationException("ArmorIronChest indisponível.");
                var attachPoint = clone.transform.Find("attach_skin");
                if (!attachPoint) throw new InvalidOperationException("Encaixe animado nativo indisponível.");
                // The first renderer with a usable shader supplies the skeleton (bones and root
                // bone) and the shader that the new materials reuse.
                var native = attachPoint.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.sharedMaterial && r.sharedMaterial.shader);
                if (!native) throw new InvalidOperationException("Material da armadura de ferro indisponível.");
                // Throws if any listed name is not among the native bones, which sends control to
                // the catch before the prefab is altered.
                var bones = ResolveBones(boneNames, native.bones);
                var rootBone = native.rootBone;
                if (!rootBone) throw new InvalidOperationException("Raiz do esqueleto nativo indisponível.");
                var chestMaterial = MakeMaterial(native.sharedMaterial, chestTexture, "ThorChest_DarkIronGold");
                var gloveMaterial = MakeMaterial(native.sharedMaterial, gloveTexture, "ThorGloves_DarkIronGold");
                // LOD groups go first because they list the renderers destroyed on the next line.
                foreach (var lod in attachPoint.GetComponentsInChildren<LODGroup>(true)) DestroyImmediate(lod);
                // DestroyImmediate removes the old visuals now; plain Destroy would wait until the
                // end of the frame while the prefab is still being edited.
                foreach (var renderer in attachPoint.GetComponentsInChildren<Renderer>(true)) DestroyImmediate(renderer);
                attachPoint.localPosition = Vector3.zero; attachPoint.localRotation = Quaternion.identity; attachPoint.localScale = Vector3.one;
                AddPart(attachPoint, "ThorChest_Skinned", chest, chestMaterial, bones, rootBone);
                AddPart(attachPoint, "ThorGlove_Left", left, gloveMaterial, bones, rootBone);
                AddPart(attachPoint, "ThorGlove_Right", right, gloveMaterial, bones, rootBone);
                // Each instance of the prefab carries the bone names so ArmorRigCheck can re-bind
                // them once the instance exists.
                attachPoint.gameObject.AddComponent<ArmorRigCheck>().BoneNames = boneNames;
                var shared = custom.ItemDrop.m_itemData.m_shared;
                shared.m_name = "$tallaza_thorchest_name"; shared.m_description = "$tallaza_thorchest_description"; shared.m_icons = new[] { icon };
                if (!shared.m_armorMaterial) throw new InvalidOperationException("Material de cobertura do corpo indisponível.");
                // The material is copied rather than edited, so the original iron chest keeps its
                // own body material.
                var supporting = new Material(shared.m_armorMaterial) { name = "ThorChest_NativeUnderlayer" };
                // The chest texture slot gets the underlayer image, and the metal map, when the
                // shader has one, is set to plain black.
                supporting.SetTexture("_ChestTex", underlayer); if (supporting.HasProperty("_ChestMetal")) supporting.SetTexture("_ChestMetal", Texture2D.blackTexture);
                shared.m_armorMaterial = supporting;
                // A refusal throws, so the catch destroys the clone instead of leaving an
                // unregistered prefab behind.
                if (!ItemManager.Instance.AddItem(custom)) throw new InvalidOperationException("Jötunn recusou o item.");
                // Unsubscribing after success keeps later prefab events from calling Register
                // again.
                registered = true; PrefabManager.OnVanillaPrefabsAvailable -= Register; Logger.LogInfo("Registrado TallazaThorChest. Malhas animadas, " + boneNames.Length + " ossos; shader " + chestMaterial.shader.name + ". Requer teste visual no jogo.");
            } catch (Exception e) { if (clone && !registered) Destroy(clone); PrefabManager.OnVanillaPrefabsAvailable -= Register; Logger.LogError("Falha ao registrar Peitoral de Thor: " + e); }
        }

        /// <summary>
        /// Builds a fresh material from only the source shader, so none of the iron chest's
        /// textures or values carry over. Each property is set only if the shader declares it,
        /// which lets one routine serve shaders with different property sets. The result is
        /// white-tinted, fixed metallic and gloss, with no normal or gloss map and no style
        /// variants.
        /// </summary>
        private static Material MakeMaterial(Material source, Texture2D texture, string name)
        {
            var material = new Material(source.shader) { name = name, mainTexture = texture, mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero };
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", .35f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .24f);
            // Back culling hides back faces. This works because LoadMesh already builds explicit
            // back-facing triangles.
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
            if (material.HasProperty("_TwoSidedNormals")) material.SetFloat("_TwoSidedNormals", 0f);
            if (material.HasProperty("_MetalGloss")) material.SetFloat("_MetalGloss", .24f);
            if (material.HasProperty("_UseGlossmap")) material.SetFloat("_UseGlossmap", 0f);
            if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 0f);
            if (material.HasProperty("_UseStyles")) material.SetFloat("_UseStyles", 0f);
            if (material.HasProperty("_Style")) material.SetFloat("_Style", 0f);
            if (material.HasProperty("_UseStyleTex")) material.SetFloat("_UseStyleTex", 0f);
            // No normal or gloss map is assigned, and the alpha keywords would switch the shader
            // to cutout or blended output, so all of them are turned off.
            foreach (var disabled in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON" }) material.DisableKeyword(disabled);
            // The geometry queue is the opaque queue, which matches the Opaque render type.
            material.SetOverrideTag("RenderType", "Opaque"); material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
            // Mode 0 with depth writes on keeps the material fully opaque.
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 0f);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 1f);
            return material;
        }

        /// <summary>
        /// Validates that the resolved bones match the mesh's bindposes one for one and that none
        /// is missing, and throws otherwise. The part object stays inactive and its renderer stays
        /// disabled until every field is set.
        /// </summary>
        private static void AddPart(Transform root, string name, Mesh mesh, Material material, Transform[] bones, Transform rootBone)
        {
            if (bones == null || bones.Length != mesh.bindposes.Length || bones.Any(b => !b) || !rootBone) throw new InvalidOperationException("Ossos incompatíveis: " + name);
            // The layer is copied from the attach point so the part is drawn by the same cameras
            // as the visual it replaces.
            var part = new GameObject(name); part.SetActive(false); part.layer = root.gameObject.layer; part.transform.SetParent(root, false);
            // Bone4 lets each vertex use all four weights stored in the file. Local bounds are a
            // 3-unit box centred 1.25 units up from the root bone, and the renderer keeps updating
            // when off screen.
            var renderer = part.AddComponent<SkinnedMeshRenderer>(); renderer.enabled = false; renderer.rootBone = rootBone; renderer.bones = bones; renderer.sharedMesh = mesh; renderer.sharedMaterial = material; renderer.quality = SkinQuality.Bone4; renderer.updateWhenOffscreen = true; renderer.localBounds = new Bounds(new Vector3(0f, 1.25f, 0f), new Vector3(3f, 3f, 3f)); renderer.enabled = true; part.SetActive(true);
        }

        /// <summary>
        /// Maps each name to the native transform with that exact, case-sensitive name, and returns
        /// them in the names' order whatever the native order is. Null native entries are skipped,
        /// a repeated name keeps the last one seen, and any unmatched name throws.
        /// </summary>
        internal static Transform[] ResolveBones(string[] names, Transform[] source)
        {
            if (source == null) throw new InvalidOperationException("Esqueleto nativo ausente.");
            var lookup = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (var bone in source) if (bone) lookup[bone.name] = bone;
            var result = new Transform[names.Length];
            for (int i = 0; i < names.Length; i++) if (!lookup.TryGetValue(names[i], out result[i])) throw new InvalidOperationException("Osso nativo ausente: " + names[i]);
            return result;
        }
        /// <summary>
        /// The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image and
        /// returns false if the bytes are not a decodable image.
        /// </summary>
        private static Texture2D LoadTexture(string path)
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(path) };
            if (!t.LoadImage(File.ReadAllBytes(path))) throw new InvalidDataException("Textura inválida: " + path);
            return t;
        }
        /// <summary>
        /// Doubles every vertex. Indices 0 to n-1 keep the file's normals, and n to 2n-1 hold the
        /// same positions, UVs and weights with negated normals. Each file triangle (a,b,c) also
        /// gets a back copy (a+n,c+n,b+n) with reversed winding; with n = 100, triangle (0,1,2)
        /// adds (100,102,101). Each vertex in the data holds eight floats: position xyz, normal xyz
        /// and uv.
        /// </summary>
        private static Mesh LoadMesh(string path)
        {
            var d = SkinData.Read(File.ReadAllBytes(path)); var n = d.Count; var vertices = new Vector3[n * 2]; var normals = new Vector3[n * 2]; var uv = new Vector2[n * 2]; var colors = new Color32[n * 2]; var weights = new BoneWeight[n * 2];
            for (int i = 0; i < n; i++) { int a = i * 8, w = i * 4; vertices[i] = vertices[i + n] = new Vector3(d.Vertices[a], d.Vertices[a + 1], d.Vertices[a + 2]); normals[i] = new Vector3(d.Vertices[a + 3], d.Vertices[a + 4], d.Vertices[a + 5]); normals[i + n] = -normals[i]; uv[i] = uv[i + n] = new Vector2(d.Vertices[a + 6], d.Vertices[a + 7]); colors[i] = colors[i + n] = new Color32(255, 255, 255, 255); weights[i] = weights[i + n] = new BoneWeight { boneIndex0 = d.BoneIndices[w], boneIndex1 = d.BoneIndices[w + 1], boneIndex2 = d.BoneIndices[w + 2], boneIndex3 = d.BoneIndices[w + 3], weight0 = d.Weights[w], weight1 = d.Weights[w + 1], weight2 = d.Weights[w + 2], weight3 = d.Weights[w + 3] }; }
            var triangles = new int[d.Indices.Length * 2]; Array.Copy(d.Indices, triangles, d.Indices.Length);
            for (int i = 0; i < d.Indices.Length; i += 3) { int b = d.Indices.Length + i; triangles[b] = d.Indices[i] + n; triangles[b + 1] = d.Indices[i + 2] + n; triangles[b + 2] = d.Indices[i + 1] + n; }
            // Bindposes are stored row-major: element [row,col] of bone b sits at b*16 + row*4 +
            // col.
            var bindposes = new Matrix4x4[d.BoneCount]; for (int b = 0; b < bindposes.Length; b++) for (int row = 0; row < 4; row++) for (int col = 0; col < 4; col++) bindposes[b][row, col] = d.Bindposes[b * 16 + row * 4 + col];
            // SkinData allows up to 60000 vertices, which doubles to 120000, beyond the 65535 that
            // 16-bit indices can address. Initializer members are assigned in order, so vertices
            // exist before triangles are set. UploadMeshData(false) keeps the mesh readable on the
            // CPU.
            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path), indexFormat = vertices.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16, vertices = vertices, normals = normals, uv = uv, colors32 = colors, boneWeights = weights, bindposes = bindposes, triangles = triangles }; mesh.RecalculateBounds(); mesh.RecalculateTangents(); mesh.UploadMeshData(false); return mesh;
        }
        /// <summary>
        /// Removes the Harmony patch and the event handler when the plugin object is destroyed.
        /// </summary>
        private void OnDestroy() { ThunderSet.Stop(); PrefabManager.OnVanillaPrefabsAvailable -= Register; }
    }

    /// <summary>
    /// Runs once per instance in Start, only under a VisEquipment. For each skinned renderer it
    /// rebuilds the bone array in BoneNames order from that renderer's own bones, matched by name.
    /// A renderer with no bones, or with any listed name missing, is disabled and logged instead of
    /// being drawn.
    /// </summary>
    public sealed class ArmorRigCheck : MonoBehaviour
    {
        public string[] BoneNames;
        private void Start()
        {
            if (!GetComponentInParent<VisEquipment>() || BoneNames == null) return;
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var bones = r.bones;
                if (bones == null || bones.Length == 0) { r.enabled = false; ThorArmorPlugin.Log.LogError("Armadura sem esqueleto: " + r.name); continue; }
                var byName = new Dictionary<string, Transform>();
                foreach (var bone in bones) if (bone) byName[bone.name] = bone;
                var replacement = new Transform[BoneNames.Length]; bool ok = true;
                for (int i = 0; i < replacement.Length; i++) if (!byName.TryGetValue(BoneNames[i], out replacement[i])) { ok = false; ThorArmorPlugin.Log.LogError("Osso ausente: " + BoneNames[i]); }
                if (ok) r.bones = replacement; else r.enabled = false;
            }
        }
    }

    /// <summary>
    /// Parses the mesh format: a 4-byte tag, then vertex, index and bone counts as 32-bit integers
    /// (16 bytes). Each vertex is 64 bytes (8 floats, 4 bone indices, 4 weights), each index 4
    /// bytes, and each bindpose 16 floats. The byte length must match exactly; for example n = 3, 3
    /// indices and 1 bone gives 16 + 192 + 12 + 64 = 284 bytes.
    /// </summary>
    public sealed class SkinData
    {
        public int Count, BoneCount;
        public float[] Vertices, Weights, Bindposes;
        public int[] BoneIndices, Indices;
        public static SkinData Read(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 16 || bytes.Length > 16000000) throw new InvalidDataException("Tamanho de malha inválido.");
            using var stream = new MemoryStream(bytes); using var r = new BinaryReader(stream);
            if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "TSK1") throw new InvalidDataException("Cabeçalho inválido.");
            int n = r.ReadInt32(), faces = r.ReadInt32(), bones = r.ReadInt32();
            // The second count is an index count, so it must be a multiple of 3. The size check is
            // done in long arithmetic so large counts cannot overflow.
            if (n < 3 || n > 60000 || faces < 3 || faces > 180000 || faces % 3 != 0 || bones < 1 || bones > 256 || bytes.Length != 16L + n * 64L + faces * 4L + bones * 64L) throw new InvalidDataException("Contagens de malha inválidas.");
            var data = new SkinData { Count = n, BoneCount = bones, Vertices = new float[n * 8], BoneIndices = new int[n * 4], Weights = new float[n * 4], Indices = new int[faces], Bindposes = new float[bones * 16] };
            // Positions, normals and UVs must stay within ±100, and bone indices must be below the
            // bone count. Weights must be non-negative and sum to within 0.001 of 1: 0.5, 0.5, 0,
            // 0 passes, while 0.6, 0.5, 0, 0 (sum 1.1) is rejected.
            for (int i = 0; i < n; i++) { for (int j = 0; j < 8; j++) data.Vertices[i * 8 + j] = Float(r, 100f); for (int j = 0; j < 4; j++) { int b = r.ReadInt32(); if (b < 0 || b >= bones) throw new InvalidDataException("Osso inválido."); data.BoneIndices[i * 4 + j] = b; } float sum = 0f; for (int j = 0; j < 4; j++) { float value = Float(r, 1f); if (value < 0f) throw new InvalidDataException("Peso negativo."); data.Weights[i * 4 + j] = value; sum += value; } if (Math.Abs(sum - 1f) > .001f) throw new InvalidDataException("Pesos sem normalização."); }
            for (int i = 0; i < faces; i++) { int v = r.ReadInt32(); if (v < 0 || v >= n) throw new InvalidDataException("Índice inválido."); data.Indices[i] = v; }
            // Bindpose elements are allowed up to ±10000.
            for (int i = 0; i < data.Bindposes.Length; i++) data.Bindposes[i] = Float(r, 10000f);
            return data;
        }
        /// <summary>
        /// Rejects NaN, infinity and any magnitude above max, so every float in the file is finite
        /// and bounded.
        /// </summary>
        private static float Float(BinaryReader r, float max) { float v = r.ReadSingle(); if (float.IsNaN(v) || float.IsInfinity(v) || Math.Abs(v) > max) throw new InvalidDataException("Valor numérico inválido."); return v; }
    }

    internal static class ThunderSet
    {
        /// <summary>
        /// Patches are registered under their own id, so Stop removes only these.
        /// </summary>
        private static readonly HarmonyLib.Harmony Harmony = new HarmonyLib.Harmony("com.tallaza.thorarmor.thunderset");
        internal static void Start() { Harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Player), "GetBodyArmor"), postfix: new HarmonyLib.HarmonyMethod(typeof(ThunderSet), nameof(AddArmor))); }
        /// <summary>
        /// Postfix on GetBodyArmor: adds 6 to the computed value only for a living player wearing
        /// all three named pieces. For example, 40 becomes 46, but a helmet at zero durability
        /// leaves 40.
        /// </summary>
        private static void AddArmor(Player __instance, ref float __result)
        {
            if (!__instance || __instance.IsDead()) return;
            if (Wearing(__instance, "m_helmetItem", "TallazaThorHelmet") && Wearing(__instance, "m_chestItem", ThorArmorPlugin.ItemId) && Wearing(__instance, "m_legItem", "TallazaThorLegwear")) __result += 6f;
        }
        private static bool Wearing(Player player, string slot, string prefab)
        {
            // The slot field is looked up by name on Humanoid at every call; a missing field or an
            // empty slot yields null and counts as not worn.
            var item = HarmonyLib.AccessTools.Field(typeof(Humanoid), slot)?.GetValue(player) as ItemDrop.ItemData;
            // Items that do not use durability always count; others count only while durability is
            // above zero.
            return item != null && item.m_dropPrefab && item.m_dropPrefab.name == prefab && (!item.m_shared.m_useDurability || item.m_durability > 0f);
        }
        internal static void Stop() { Harmony.UnpatchSelf(); }
    }
}
