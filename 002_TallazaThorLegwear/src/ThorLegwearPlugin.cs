/*
 * Adds a craftable leg-armour item to the game by cloning an existing iron-legs prefab and
 * replacing its visuals with two skinned meshes loaded from binary files beside the plugin. Awake
 * loads the bone-name list, meshes, textures and icon, and checks them against each other; only if
 * all of that succeeds does it subscribe Register to the vanilla-prefabs event. Register then
 * clones the prefab, strips its socket's renderers, binds new skinned renderers to the native
 * skeleton by bone name, swaps the body underlayer texture and hands the item to the item manager.
 * ArmorRigCheck re-binds bones by name when the socket appears under equipment, and SkinData
 * parses and validates the mesh file format.
 */
using BepInEx;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Tallaza.ThorLegwear
{
    /// <summary>
    /// The soft dependency only orders loading after Jotunn when it is present; the plugin does not
    /// declare it as required.
    /// </summary>
    [BepInPlugin("com.tallaza.thorlegwear", "Saia e Botas de Thor — Tallaza", "0.1.5")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class ThorLegwearPlugin : BaseUnityPlugin
    {
        public const string ItemId = "TallazaThorLegwear";
        /// <summary>
        /// Static so that ArmorRigCheck, which has no reference to the plugin instance, can log
        /// through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Awake fills these fields and Register reads them; registered stops a second run of
        /// Register from cloning the item again.
        /// </summary>
        Mesh skirt, boots; Texture2D skirtTexture, bootTexture, underlayer; Sprite icon; string[] boneNames; bool registered;

        void Awake()
        {
            // The same Portuguese dictionary is registered under both English and Portuguese, so
            // both languages show these strings; the keys match the $-prefixed tokens set in
            // Register.
            Log = Logger; var texts = new Dictionary<string, string> { { "tallaza_thorlegwear_name", "Saia e Botas de Thor" }, { "tallaza_thorlegwear_description", "Saia e botas de ferro escuro com detalhes dourados.\n\nSenhor do Trovão (3 peças): +6 de armadura total com capacete, peitoral e saia com botas equipados e com durabilidade.\n\nCriado por Tallaza." } };
            var en = LocalizationManager.Instance.GetLocalization(); var language = "English"; en.AddTranslation(ref language, texts);
            var pt = LocalizationManager.Instance.GetLocalization(); language = "Portuguese"; pt.AddTranslation(ref language, texts);
            try
            {
                // Every asset is read from the folder that holds the plugin assembly.
                var directory = Path.GetDirectoryName(Info.Location);
                boneNames = File.ReadAllLines(Path.Combine(directory, "ThorArmor_Bones.txt"));
                skirt = LoadMesh(Path.Combine(directory, "ThorSkirt.skinbin")); boots = LoadMesh(Path.Combine(directory, "ThorBoots.skinbin"));
                // Each mesh must carry one bind pose per listed bone name, because ResolveBones
                // returns bones in list order and AddPart rejects a length mismatch; for example,
                // 60 names against a skirt with 59 bind poses aborts loading here.
                if (skirt.bindposes.Length != boneNames.Length || boots.bindposes.Length != boneNames.Length) throw new InvalidDataException("Lista de ossos incompatível.");
                skirtTexture = LoadTexture(Path.Combine(directory, "ThorSkirt_BaseColor.jpg")); bootTexture = LoadTexture(Path.Combine(directory, "ThorBoots_BaseColor.jpg"));
                underlayer = LoadTexture(Path.Combine(directory, "ThorLegwear_Underlayer.png")); var iconTexture = LoadTexture(Path.Combine(directory, "ThorLegwear_Icon.png"));
                // Uses the whole icon image, with a centred pivot at 100 pixels per unit.
                icon = Sprite.Create(iconTexture, new Rect(0,0,iconTexture.width,iconTexture.height), new Vector2(.5f,.5f), 100f);
                // Cloning needs the vanilla prefabs, so registration waits for that event; if any
                // load step above throws, this line is skipped and the item is never registered.
                PrefabManager.OnVanillaPrefabsAvailable += Register; Logger.LogInfo("Saia e botas preparadas; aguardando registro nativo.");
            }
            catch (Exception e) { Logger.LogError("Falha ao preparar o Saia e Botas de Thor: " + e); }
        }

        void Register()
        {
            // item stays null until cloning succeeds, so the catch block only destroys a prefab
            // that was actually created.
            if (registered) return; GameObject item = null;
            try
            {
                var itemConfig = new ItemConfig { Name = "$tallaza_thorlegwear_name", Description = "$tallaza_thorlegwear_description", Icon = icon, Enabled = true, Amount = 1, CraftingStation = "forge", RepairStation = "forge", MinStationLevel = 3, Requirements = new[] { new RequirementConfig("BlackMetal", 20, 8, true), new RequirementConfig("Silver", 12, 4, true), new RequirementConfig("Thunderstone", 2, 0, true), new RequirementConfig("YmirRemains", 4, 1, true) } };
                // CustomItem clones ArmorIronLegs under ItemId; the clone's own visuals are
                // replaced below.
                var custom = new CustomItem(ItemId, "ArmorIronLegs", itemConfig); item = custom.ItemPrefab;
                if (!item) throw new InvalidOperationException("ArmorIronLegs indisponível.");
                var socket = item.transform.Find("attach_skin"); if (!socket) throw new InvalidOperationException("Encaixe animado nativo indisponível.");
                // The first renderer with a material and shader supplies the shader and the
                // skeleton that the new parts reuse.
                var source = socket.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.sharedMaterial && r.sharedMaterial.shader);
                if (!source) throw new InvalidOperationException("Material da armadura de ferro indisponível.");
                // Bones are looked up by name in the source renderer's bone array, so the result
                // follows boneNames order, which the mesh bone indices refer to.
                var bones = ResolveBones(boneNames, source.bones); var rootBone = source.rootBone; if (!rootBone) throw new InvalidOperationException("Raiz do esqueleto nativo indisponível.");
                Material skirtMaterial = MakeMaterial(source.sharedMaterial, skirtTexture, "ThorSkirt_DarkIronGold"), bootMaterial = MakeMaterial(source.sharedMaterial, bootTexture, "ThorBoots_DarkIronGold");
                // Immediate destruction matters on a prefab: deferred Destroy would leave the old
                // LOD groups and renderers in place next to the new parts.
                foreach (var lod in socket.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
                foreach (var oldRenderer in socket.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(oldRenderer);
                // Resets the socket so the added parts sit at its origin with no inherited offset,
                // rotation or scale.
                socket.localPosition = Vector3.zero; socket.localRotation = Quaternion.identity; socket.localScale = Vector3.one;
                AddPart(socket, "ThorSkirt_Skinned", skirt, skirtMaterial, bones, rootBone); AddPart(socket, "ThorBoots_Skinned", boots, bootMaterial, bones, rootBone);
                // The check component travels with the prefab and re-binds bones when an instance
                // starts.
                socket.gameObject.AddComponent<ArmorRigCheck>().BoneNames = boneNames;
                var shared = custom.ItemDrop.m_itemData.m_shared; shared.m_name = "$tallaza_thorlegwear_name"; shared.m_description = "$tallaza_thorlegwear_description"; shared.m_icons = new[] { icon };
                if (!shared.m_armorMaterial) throw new InvalidOperationException("Material de cobertura do corpo indisponível.");
                // A copy of the body-cover material keeps its shader and other textures; only the
                // legs texture is swapped, and the metal and bump maps are set to neutral textures
                // when the shader has them.
                var visualMaterial = new Material(shared.m_armorMaterial) { name = "ThorLegwear_NativeUnderlayer" }; visualMaterial.SetTexture("_LegsTex", underlayer);
                if (visualMaterial.HasProperty("_LegsMetal")) visualMaterial.SetTexture("_LegsMetal", Texture2D.blackTexture);
                if (visualMaterial.HasProperty("_LegsBumpMap")) visualMaterial.SetTexture("_LegsBumpMap", Texture2D.normalTexture);
                shared.m_armorMaterial = visualMaterial;
                // A refusal throws, so the catch below destroys the unregistered clone.
                if (!ItemManager.Instance.AddItem(custom)) throw new InvalidOperationException("Jötunn recusou o item.");
                // Unsubscribing after success stops the event from calling Register again; the
                // catch also unsubscribes, so a failed attempt is not retried.
                registered = true; PrefabManager.OnVanillaPrefabsAvailable -= Register; Logger.LogInfo("Registrado TallazaThorLegwear. Malhas animadas, " + boneNames.Length + " ossos; shader " + skirtMaterial.shader.name + ". Requer teste visual no jogo.");
            }
            catch (Exception e) { if (item && !registered) Destroy(item); PrefabManager.OnVanillaPrefabsAvailable -= Register; Logger.LogError("Falha ao registrar Saia e Botas de Thor: " + e); }
        }
        /// <summary>
        /// Builds a fresh material from the source shader alone, without copying its properties.
        /// Each property is set only when the shader has it, so the same code works across shaders.
        /// The result is forced opaque, back-face culled and without normal or gloss maps.
        /// </summary>
        static Material MakeMaterial(Material source, Texture2D texture, string name)
        {
            var result = new Material(source.shader) { name = name, mainTexture = texture }; result.mainTextureScale = Vector2.one; result.mainTextureOffset = Vector2.zero;
            if (result.HasProperty("_MainTex")) result.SetTexture("_MainTex", texture);
            if (result.HasProperty("_Color")) result.SetColor("_Color", Color.white);
            if (result.HasProperty("_Metallic")) result.SetFloat("_Metallic", 0.35f);
            if (result.HasProperty("_Glossiness")) result.SetFloat("_Glossiness", 0.24f);
            if (result.HasProperty("_Cull")) result.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
            if (result.HasProperty("_TwoSidedNormals")) result.SetFloat("_TwoSidedNormals", 0f);
            if (result.HasProperty("_MetalGloss")) result.SetFloat("_MetalGloss", 0.24f);
            if (result.HasProperty("_UseGlossmap")) result.SetFloat("_UseGlossmap", 0f);
            if (result.HasProperty("_BumpScale")) result.SetFloat("_BumpScale", 0f);
            if (result.HasProperty("_UseStyles")) result.SetFloat("_UseStyles", 0f);
            if (result.HasProperty("_Style")) result.SetFloat("_Style", 0f);
            if (result.HasProperty("_UseStyleTex")) result.SetFloat("_UseStyleTex", 0f);
            // No normal, metallic or alpha maps are assigned, so these keywords are turned off to
            // keep the shader from sampling them.
            foreach (var keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON" }) result.DisableKeyword(keyword);
            result.SetOverrideTag("RenderType", "Opaque"); result.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
            if (result.HasProperty("_Mode")) result.SetFloat("_Mode", 0f); if (result.HasProperty("_ZWrite")) result.SetFloat("_ZWrite", 1f);
            return result;
        }
        /// <summary>
        /// Creates one child object holding a skinned renderer bound to the shared skeleton, after
        /// checking that bone count matches bind poses and that no bone or the root is missing.
        /// </summary>
        static void AddPart(Transform root, string name, Mesh mesh, Material material, Transform[] bones, Transform rootBone)
        {
            if (bones == null || bones.Length != mesh.bindposes.Length || bones.Any(b => !b) || !rootBone) throw new InvalidOperationException("Ossos incompatíveis: " + name);
            // The holder stays inactive while being configured and copies the socket's layer so it
            // renders with the rest of the item.
            var holder = new GameObject(name); holder.SetActive(false); holder.layer = root.gameObject.layer; holder.transform.SetParent(root, false);
            // Bone4 matches the four weights per vertex that SkinData stores.
            var renderer = holder.AddComponent<SkinnedMeshRenderer>(); renderer.enabled = false; renderer.rootBone = rootBone; renderer.bones = bones; renderer.sharedMesh = mesh; renderer.sharedMaterial = material; renderer.quality = SkinQuality.Bone4; renderer.updateWhenOffscreen = true;
            // Fixed local bounds relative to the root bone: a 3-unit cube centred 1.25 up,
            // spanning -0.25 to 2.75 on y.
            renderer.localBounds = new Bounds(new Vector3(0,1.25f,0), new Vector3(3,3,3)); renderer.enabled = true; holder.SetActive(true);
        }
        /// <summary>
        /// Maps each requested name to a transform from the source skeleton and throws on the first
        /// missing name; null entries in the source are skipped, and with duplicate names the later
        /// transform wins.
        /// </summary>
        internal static Transform[] ResolveBones(string[] names, Transform[] source)
        {
            if (source == null) throw new InvalidOperationException("Esqueleto nativo ausente.");
            var available = new Dictionary<string, Transform>(StringComparer.Ordinal); foreach (var bone in source) if (bone) available[bone.name] = bone;
            var result = new Transform[names.Length]; for (var i = 0; i < names.Length; i++) if (!available.TryGetValue(names[i], out result[i])) throw new InvalidOperationException("Osso nativo ausente: " + names[i]); return result;
        }
        static Texture2D LoadTexture(string path)
        {
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded image,
            // and mipmaps are enabled.
            var texture = new Texture2D(2,2,TextureFormat.RGBA32,true) { name = Path.GetFileNameWithoutExtension(path) };
            if (!texture.LoadImage(File.ReadAllBytes(path))) throw new InvalidDataException("Textura inválida: " + path); return texture;
        }
        /// <summary>
        /// Turns parsed skin data into a two-sided mesh. Every vertex is stored twice: the copy at
        /// index i + count has the normal flipped. Each triangle gets a mirror with reversed
        /// winding, so back faces render while culling stays on.
        /// </summary>
        static Mesh LoadMesh(string path)
        {
            var data = SkinData.Read(File.ReadAllBytes(path)); var count = data.Count; var vertices = new Vector3[count * 2]; var normals = new Vector3[count * 2]; var uvs = new Vector2[count * 2]; var colors = new Color32[count * 2]; var weights = new BoneWeight[count * 2];
            // Each vertex takes 8 floats (position xyz, normal xyz, uv) and 4 bone index and
            // weight pairs; the duplicate shares position, uv, colour and weights.
            for (var i = 0; i < count; i++) { var v = i * 8; var b = i * 4; vertices[i] = vertices[i + count] = new Vector3(data.Vertices[v], data.Vertices[v + 1], data.Vertices[v + 2]); normals[i] = new Vector3(data.Vertices[v + 3], data.Vertices[v + 4], data.Vertices[v + 5]); normals[i + count] = -normals[i]; uvs[i] = uvs[i + count] = new Vector2(data.Vertices[v + 6], data.Vertices[v + 7]); colors[i] = colors[i + count] = new Color32(255, 255, 255, 255); weights[i] = weights[i + count] = new BoneWeight { boneIndex0 = data.BoneIndices[b], boneIndex1 = data.BoneIndices[b + 1], boneIndex2 = data.BoneIndices[b + 2], boneIndex3 = data.BoneIndices[b + 3], weight0 = data.Weights[b], weight1 = data.Weights[b + 1], weight2 = data.Weights[b + 2], weight3 = data.Weights[b + 3] }; }
            // With count 100, triangle (0,1,2) gains a mirror (100,102,101) whose swapped corners
            // flip the facing.
            var triangles = new int[data.Indices.Length * 2]; Array.Copy(data.Indices, triangles, data.Indices.Length); for (var i = 0; i < data.Indices.Length; i += 3) { var o = data.Indices.Length + i; triangles[o] = data.Indices[i] + count; triangles[o + 1] = data.Indices[i + 2] + count; triangles[o + 2] = data.Indices[i + 1] + count; }
            // Bind poses are read row by row, 16 floats per bone.
            var bindposes = new Matrix4x4[data.BoneCount]; for (var i = 0; i < bindposes.Length; i++) for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) bindposes[i][r,c] = data.Bindposes[i*16+r*4+c];
            // Doubling can pass the 16-bit index limit: count 40000 gives 80000 vertices and
            // selects UInt32.
            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path), indexFormat = vertices.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16, vertices = vertices, normals = normals, uv = uvs, colors32 = colors, boneWeights = weights, bindposes = bindposes, triangles = triangles };
            // UploadMeshData(false) keeps the CPU-side copy readable after upload.
            mesh.RecalculateBounds(); mesh.RecalculateTangents(); mesh.UploadMeshData(false); return mesh;
        }
        /// <summary>
        /// Drops the subscription if the plugin is destroyed before Register has removed it.
        /// </summary>
        void OnDestroy() { PrefabManager.OnVanillaPrefabsAvailable -= Register; }
    }
    /// <summary>
    /// Acts only when placed under a VisEquipment, so it runs on worn copies and not on a bare
    /// prefab. For each renderer it rebuilds the bone array in BoneNames order by matching the
    /// names of its current bones. It disables any renderer that has no bones or lacks a named
    /// bone, and logs each missing one.
    /// </summary>
    public sealed class ArmorRigCheck : MonoBehaviour { public string[] BoneNames; void Start() { if (!GetComponentInParent<VisEquipment>() || BoneNames == null) return; foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true)) { var bones = renderer.bones; if (bones == null || bones.Length == 0) { renderer.enabled=false; ThorLegwearPlugin.Log.LogError("Armadura sem esqueleto: "+renderer.name); continue; } var source = new Dictionary<string, Transform>(); foreach (var b in bones) if (b) source[b.name]=b; var replacement = new Transform[BoneNames.Length]; var valid = true; for (var i=0;i<replacement.Length;i++) if (!source.TryGetValue(BoneNames[i], out replacement[i])) { valid=false; ThorLegwearPlugin.Log.LogError("Osso ausente: "+BoneNames[i]); } if (valid) renderer.bones = replacement; else renderer.enabled=false; } } }
    /// <summary>
    /// Reads the mesh format: a 16-byte header, then vertex records, triangle indices and bind
    /// poses. Every count, index and float is range-checked, so bad data throws instead of
    /// producing a broken mesh.
    /// </summary>
    public sealed class SkinData
    {
        /// <summary>
        /// Flat arrays: 8 floats per vertex, 4 bone indices and 4 weights per vertex, and 16 floats
        /// per bind pose.
        /// </summary>
        public int Count, BoneCount; public float[] Vertices, Weights, Bindposes; public int[] BoneIndices, Indices;
        public static SkinData Read(byte[] bytes)
        {
            // Rejects input shorter than the header or larger than 16,000,000 bytes before any
            // parsing.
            if (bytes == null || bytes.Length < 16 || bytes.Length > 16000000) throw new InvalidDataException("Tamanho de malha inválido.");
            using (var stream = new MemoryStream(bytes)) using (var r = new BinaryReader(stream)) {
                if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "TSK1") throw new InvalidDataException("Cabeçalho inválido.");
                var count=r.ReadInt32(); var indexCount=r.ReadInt32(); var bones=r.ReadInt32();
                // The length must match exactly: 16 + 64 per vertex + 4 per index + 64 per bone.
                // For 3 vertices, 3 indices and 1 bone that is 16 + 192 + 12 + 64 = 284 bytes.
                // Long arithmetic keeps the product from overflowing.
                if(count<3||count>60000||indexCount<3||indexCount>180000||indexCount%3!=0||bones<1||bones>256||bytes.Length != 16L+(long)count*64+(long)indexCount*4+(long)bones*64) throw new InvalidDataException("Contagens de malha inválidas.");
                var data=new SkinData{Count=count,BoneCount=bones,Vertices=new float[count*8],BoneIndices=new int[count*4],Weights=new float[count*4],Indices=new int[indexCount],Bindposes=new float[bones*16]};
                // Vertex floats are capped at magnitude 100, and weights must be non-negative and
                // sum to within 0.001 of 1; weights 0.5, 0.3, 0.2 and 0 pass.
                for(var i=0;i<count;i++){ for(var j=0;j<8;j++) data.Vertices[i*8+j]=Float(r,100); for(var j=0;j<4;j++){var bone=r.ReadInt32(); if(bone<0||bone>=bones) throw new InvalidDataException("Osso inválido."); data.BoneIndices[i*4+j]=bone;} var sum=0f; for(var j=0;j<4;j++){var weight=Float(r,1); if(weight<0) throw new InvalidDataException("Peso negativo."); data.Weights[i*4+j]=weight; sum+=weight;} if(Math.Abs(sum-1)>.001f) throw new InvalidDataException("Pesos sem normalização.");}
                // Every triangle index must point at an existing vertex.
                for(var i=0;i<indexCount;i++){var v=r.ReadInt32(); if(v<0||v>=count) throw new InvalidDataException("Índice inválido."); data.Indices[i]=v;}
                // Bind pose entries are capped at magnitude 10000.
                for(var i=0;i<data.Bindposes.Length;i++) data.Bindposes[i]=Float(r,10000); return data;
            }
        }
        /// <summary>
        /// Rejects NaN, infinity and any value whose magnitude exceeds max.
        /// </summary>
        static float Float(BinaryReader r, float max) { var v=r.ReadSingle(); if(float.IsNaN(v)||float.IsInfinity(v)||Math.Abs(v)>max) throw new InvalidDataException("Valor numérico inválido."); return v; }
    }
}
