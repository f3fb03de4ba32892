/*
 * Builds a custom helmet item for the game through BepInEx and Jotunn. Awake binds the fit and
 * effect settings, migrates old default values, registers localized text, and loads meshes, fit
 * metadata and textures from files next to the plugin assembly. Once vanilla prefabs are
 * available, Register clones the iron helmet, swaps its renderers for the loaded meshes scaled to
 * the native bounds, builds materials on the native shader, and sets the armor stats. A HelmetEyes
 * component on the visual root adds a glowing eye mesh whose brightness comes from
 * HelmetPulseRules each frame. It polls related plugins by reflection every 0.1 s.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using Tallaza.ThorShield;
using UnityEngine;

namespace Tallaza.ThorHelmet
{
    /// <summary>
    /// The dependency attribute makes BepInEx load Jotunn first, so the localization, prefab and
    /// item managers exist by the time Awake runs.
    /// </summary>
    [BepInPlugin("com.tallaza.thorhelmet", "Capacete de Thor — Tallaza", "1.2.9")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class ThorHelmetPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the prefab name of the cloned item.
        /// </summary>
        public const string ItemId = "TallazaThorHelmet";
        /// <summary>
        /// The meshes are built once in Awake and shared by every helmet instance through
        /// sharedMesh.
        /// </summary>
        private Mesh bodyMesh;
        private Mesh eyeMesh;
        private Mesh wingMesh;
        private Mesh goldTrimMesh;
        private Texture2D texture;
        private Sprite icon;
        /// <summary>
        /// Center and size of the body mesh in its own units, read from the fit JSON. Register maps
        /// them onto the native helmet bounds.
        /// </summary>
        private FitMetadata fit;
        private ConfigEntry<Vector3> offset;
        private ConfigEntry<Vector3> rotation;
        private ConfigEntry<Vector3> scale;
        /// <summary>
        /// Guards Register against a second run, because the vanilla-prefabs event can fire again.
        /// </summary>
        private bool registered;
        private ConfigEntry<bool> showHair;
        private ConfigEntry<bool> showBeard;

        private void Awake()
        {
            offset=Config.Bind("Visual","Offset",new Vector3(0,-.027f,.035f),"Ajuste de posição no encaixe nativo, em metros. Reinicie após alterar.");
            rotation=Config.Bind("Visual","Rotation",Vector3.zero,"Ajuste de rotação XYZ, em graus. Reinicie após alterar.");
            scale=Config.Bind("Visual","Scale",new Vector3(1.1664f,1.1664f,1.3392f),"Escala XYZ relativa ao corpo do capacete de ferro. As asas ficam fora dessa medida. Reinicie após alterar.");
            // Each numbered migration runs once, in order, and rewrites a value only while it
            // still equals the older default within a tolerance. Custom values pass through
            // untouched.
            ConfigEntry<int> fitRevision=Config.Bind("Visual","FitRevision",0,"Migração dos valores padrão do encaixe; preserva ajustes personalizados.");
            if(fitRevision.Value<1)
            {
                // A sqrMagnitude below 1e-6 means the vectors differ by less than about 0.001 in
                // total.
                if((scale.Value-new Vector3(1.03f,1.08f,1.05f)).sqrMagnitude<.000001f)scale.Value=new Vector3(1.08f,1.08f,1.24f);
                if(offset.Value.sqrMagnitude<.000001f)offset.Value=new Vector3(0,0,.035f);
                // Saving after each step stores the revision, so a finished step never reruns on
                // the next start.
                fitRevision.Value=1;Config.Save();
            }
            if(fitRevision.Value<2)
            {
                // The new default is the old one times 1.08 on every axis: 1.08×1.08=1.1664 and
                // 1.24×1.08=1.3392. Because step 1 runs first, a revision-0 scale of
                // (1.03,1.08,1.05) ends here as well.
                if((scale.Value-new Vector3(1.08f,1.08f,1.24f)).sqrMagnitude<.000001f)scale.Value=new Vector3(1.1664f,1.1664f,1.3392f);
                fitRevision.Value=2;Config.Save();
            }
            // Migração somente para instalações antigas que ainda usavam o padrão original.
            if(fitRevision.Value<3)
            {
                Vector3 o=offset.Value;
                // Only a y of about zero is moved. Step 4 then turns -0.012 into -0.027, so a zero
                // offset from revision 0 ends at (0,-0.027,0.035), the current default.
                if(Mathf.Abs(o.y)<.0001f)offset.Value=new Vector3(o.x,-.012f,o.z);
                fitRevision.Value=3;Config.Save();
            }
            if(fitRevision.Value<4)
            {
                Vector3 o=offset.Value;
                if(Mathf.Abs(o.y+.012f)<.0001f)offset.Value=new Vector3(o.x,-.027f,o.z);
                fitRevision.Value=4;Config.Save();
            }
            showHair=Config.Bind("Visual","ShowHair",true,"Mantém o penteado original, visível onde fica para fora do casco. False oculta o cabelo inteiro. Reinicie após alterar.");
            showBeard=Config.Bind("Visual","ShowBeard",true,"Mantém a barba original do personagem. False oculta a barba. Reinicie após alterar.");
            // Must run before any HelmetEyes.Start. Start disables the component while its config
            // entry is still null.
            HelmetEyes.Configure(this);
            // Paired with HelmetSynergy.Stop in OnDestroy.
            HelmetSynergy.Start(this);
            var names=new Dictionary<string,string>{
                ["tallaza_thorhelmet_name"]="Capacete de Thor",
                ["tallaza_thorhelmet_description"]="Um capacete alado com olhos ciano.\n\nSenhor do Trovão (3 peças): +6 de armadura total com capacete, peitoral e saia com botas equipados e com durabilidade.\n\nCriado por Tallaza."};
            // The same dictionary is registered for both languages, so English players also see
            // the Portuguese text.
            LocalizationManager.Instance.GetLocalization().AddTranslation("English",names);
            LocalizationManager.Instance.GetLocalization().AddTranslation("Portuguese",names);
            // If any file is missing or invalid, the error is logged and Register is never
            // subscribed, so the item is not added.
            try
            {
                string directory=Path.GetDirectoryName(Info.Location);
                // The second argument asks for back faces; only the eye mesh is single-sided.
                bodyMesh=LoadMesh(Path.Combine(directory,"ThorHelmet.meshbin"),true);
                eyeMesh=LoadMesh(Path.Combine(directory,"ThorHelmet_Eyes.meshbin"),false);
                wingMesh=LoadMesh(Path.Combine(directory,"ThorHelmet_Wings.meshbin"),true);
                goldTrimMesh=LoadMesh(Path.Combine(directory,"ThorHelmet_GoldTrim.meshbin"),true);
                fit=JsonUtility.FromJson<FitMetadata>(File.ReadAllText(Path.Combine(directory,"ThorHelmet_Fit.json")));
                // Rejects a missing JSON object, a size outside 0.01–2 on any axis, or a
                // non-finite center. Register later divides by this size.
                if(fit==null||!ValidSize(fit.size)||!Finite(fit.center))throw new InvalidDataException("Medidas do encaixe inválidas.");
                texture=LoadTexture(Path.Combine(directory,"ThorHelmet_BaseColor.jpg"),true);
                Texture2D iconTexture=LoadTexture(Path.Combine(directory,"ThorHelmet_Icon.png"),false);
                // The pivot sits at the sprite center, at 100 pixels per unit.
                icon=Sprite.Create(iconTexture,new Rect(0,0,iconTexture.width,iconTexture.height),new Vector2(.5f,.5f),100);
                HelmetEyes.SetMesh(eyeMesh);
                // Subscribed last, so Register only runs after every asset above has loaded.
                PrefabManager.OnVanillaPrefabsAvailable+=Register;
                Logger.LogInfo("Capacete de Thor 1.2.8 preparado. Bônus de regeneração +25%; armadura equilibrada para as Planícies.");
            }
            catch(Exception error){Logger.LogError("Falha ao preparar o Capacete de Thor: "+error);}
        }

        private void Register()
        {
            if(registered)return;
            GameObject prefab=null;
            try
            {
                // Jotunn clones the HelmetIron prefab under ItemId. Each requirement gives an
                // amount, an extra amount per quality level and a recover flag.
                var item=new CustomItem(ItemId,"HelmetIron",new ItemConfig
                {
                    Name="$tallaza_thorhelmet_name",
                    Description="$tallaza_thorhelmet_description",
                    // Ícone por atributo; não deve ser registrado no idioma.
                    Icon=icon,
                    Enabled=true,Amount=1,CraftingStation="forge",RepairStation="forge",MinStationLevel=3,
                    Requirements=new[]{new RequirementConfig("BlackMetal",20,8,true),new RequirementConfig("Silver",12,4,true),new RequirementConfig("Thunderstone",2,0,true),new RequirementConfig("YmirRemains",4,1,true)}});
                prefab=item.ItemPrefab;
                if(!prefab)throw new InvalidOperationException("HelmetIron indisponível.");

                // The native helmet visual hangs under this "attach" child. The replacement is
                // built there so it keeps the same anchoring.
                var attach=prefab.transform.Find("attach");
                if(!attach)throw new InvalidOperationException("Encaixe rígido attach do HelmetIron não encontrado.");
                // Includes inactive children, so every renderer counts toward the measured bounds.
                var renderers=attach.GetComponentsInChildren<Renderer>(true);
                var list=new List<Renderer>();
                Shader shader=null;
                // Only mesh and skinned renderers are measured. The first shader found is reused
                // so the new materials render with the game's own shader.
                foreach(var renderer in renderers)
                    if(renderer is MeshRenderer||renderer is SkinnedMeshRenderer)
                    {
                        list.Add(renderer);
                        foreach(var material in renderer.sharedMaterials)
                            if(!shader&&material&&material.shader)shader=material.shader;
                    }
                if(!shader||list.Count==0)throw new InvalidOperationException("Material ou geometria nativa indisponível.");
                // Bounds are measured in attach's local space so they can be compared directly
                // with fit.size.
                Bounds nativeBounds=LocalBounds(attach,list);
                if(!ValidSize(nativeBounds.size))throw new InvalidOperationException("Medidas nativas inválidas: "+nativeBounds);

                Material metal=new Material(shader){name="ThorHelmet_Metal",mainTexture=texture};
                metal.mainTextureScale=Vector2.one;metal.mainTextureOffset=Vector2.zero;
                if(metal.HasProperty("_MainTex"))metal.SetTexture("_MainTex",texture);
                if(metal.HasProperty("_Color"))metal.SetColor("_Color",new Color(.64f,.69f,.72f));
                if(metal.HasProperty("_Metallic"))metal.SetFloat("_Metallic",.55f);
                if(metal.HasProperty("_Glossiness"))metal.SetFloat("_Glossiness",.15f);
                if(metal.HasProperty("_Style"))metal.SetFloat("_Style",0);
                if(metal.HasProperty("_UseStyleTex"))metal.SetFloat("_UseStyleTex",0);
                // A textura é um mapa de albedo finalizado; não a reinterpreta como normal/metálico.
                metal.DisableKeyword("_NORMALMAP");metal.DisableKeyword("_METALLICGLOSSMAP");
                // These steps force an opaque, depth-writing setup whatever blend state the cloned
                // shader might default to.
                metal.DisableKeyword("_ALPHATEST_ON");metal.DisableKeyword("_ALPHABLEND_ON");metal.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                metal.SetOverrideTag("RenderType","Opaque");metal.renderQueue=(int)UnityEngine.Rendering.RenderQueue.Geometry;
                if(metal.HasProperty("_Cutoff"))metal.SetFloat("_Cutoff",0);
                if(metal.HasProperty("_Mode"))metal.SetFloat("_Mode",0);
                if(metal.HasProperty("_ZWrite"))metal.SetFloat("_ZWrite",1);
                if(metal.HasProperty("_SrcBlend"))metal.SetFloat("_SrcBlend",(float)UnityEngine.Rendering.BlendMode.One);
                if(metal.HasProperty("_DstBlend"))metal.SetFloat("_DstBlend",(float)UnityEngine.Rendering.BlendMode.Zero);

                // LOD groups are removed first, since they would point at the renderers destroyed
                // next.
                foreach(var lod in attach.GetComponentsInChildren<LODGroup>(true))UnityEngine.Object.DestroyImmediate(lod);
                // Destroys every renderer found, not just the measured mesh renderers, so no
                // native geometry is left visible.
                foreach(var renderer in renderers)UnityEngine.Object.DestroyImmediate(renderer);

                var root=new GameObject("TallazaThorHelmetVisual");
                root.layer=attach.gameObject.layer;root.transform.SetParent(attach,false);
                root.AddComponent<MeshFilter>().sharedMesh=bodyMesh;
                root.AddComponent<MeshRenderer>().sharedMaterial=metal;
                Vector3 finalScale=SafeScale(scale.Value);
                // Per-axis ratio of native size to mesh size, then multiplied by the clamped user
                // scale. Example: native x 0.3 and fit x 0.6 give 0.5, times 1.1664 gives 0.5832.
                Vector3 baseScale=new Vector3(nativeBounds.size.x/fit.size.x,nativeBounds.size.y/fit.size.y,nativeBounds.size.z/fit.size.z);
                baseScale=Vector3.Scale(baseScale,finalScale);
                Quaternion rotate=Quaternion.Euler(Finite(rotation.Value)?rotation.Value:Vector3.zero);
                root.transform.localScale=baseScale;
                root.transform.localRotation=rotate;
                // Moves the root so the mesh's fit center, after scaling and rotation, lands on
                // the native bounds center, then adds the user offset. A non-finite offset counts
                // as zero.
                root.transform.localPosition=nativeBounds.center-rotate*Vector3.Scale(fit.center,baseScale)+(Finite(offset.Value)?offset.Value:Vector3.zero);

                // Copying metal keeps the texture and opaque settings; only the tint and gloss
                // change.
                Material gold=new Material(metal){name="ThorHelmet_AgedBronze"};
                if(gold.HasProperty("_Color"))gold.SetColor("_Color",new Color(.95f,.78f,.46f));
                if(gold.HasProperty("_Glossiness"))gold.SetFloat("_Glossiness",.32f);
                var wingsPart=new GameObject("ThorHelmet_VikingWings"){layer=root.layer};
                wingsPart.transform.SetParent(root.transform,false);
                wingsPart.AddComponent<MeshFilter>().sharedMesh=wingMesh;
                wingsPart.AddComponent<MeshRenderer>().sharedMaterial=gold;
                // The white texture makes the trim color come from _Color alone instead of the
                // albedo map.
                var goldPaint=new Material(metal){name="ThorHelmet_AgedGoldTrim"};
                goldPaint.mainTexture=Texture2D.whiteTexture;
                if(goldPaint.HasProperty("_MainTex"))goldPaint.SetTexture("_MainTex",Texture2D.whiteTexture);
                if(goldPaint.HasProperty("_Color"))goldPaint.SetColor("_Color",new Color(.65f,.43f,.12f));
                if(goldPaint.HasProperty("_Metallic"))goldPaint.SetFloat("_Metallic",.8f);
                if(goldPaint.HasProperty("_Glossiness"))goldPaint.SetFloat("_Glossiness",.32f);
                AddPart(root,"ThorHelmet_GoldTrim",goldTrimMesh,goldPaint);
                // Added to root, so the eye glow inherits the same fitted transform as the body.
                root.AddComponent<HelmetEyes>();

                // These values go onto the shared item data of the cloned prefab and override what
                // came from HelmetIron.
                var shared=item.ItemDrop.m_itemData.m_shared;
                shared.m_name="$tallaza_thorhelmet_name";shared.m_description="$tallaza_thorhelmet_description";shared.m_icons=new Sprite[]{icon};
                shared.m_armor=26;shared.m_armorPerLevel=2;shared.m_maxQuality=4;
                shared.m_weight=3;
                shared.m_movementModifier=0;
                shared.m_useDurability=true;shared.m_maxDurability=1200;shared.m_durabilityPerLevel=200;
                // Default keeps the player's hair or beard and Hidden removes it. Both lists below
                // are emptied, so no per-style hair settings remain from the clone.
                shared.m_helmetHideHair=showHair.Value?ItemDrop.ItemData.HelmetHairType.Default:ItemDrop.ItemData.HelmetHairType.Hidden;
                shared.m_helmetHideBeard=showBeard.Value?ItemDrop.ItemData.HelmetHairType.Default:ItemDrop.ItemData.HelmetHairType.Hidden;
                shared.m_helmetHairSettings=new List<ItemDrop.ItemData.HelmetHairSettings>();
                shared.m_helmetBeardSettings=new List<ItemDrop.ItemData.HelmetHairSettings>();
                // A refusal here throws into the catch block, which destroys the prefab.
                if(!ItemManager.Instance.AddItem(item))throw new InvalidOperationException("Jötunn recusou o item.");
                registered=true;
                PrefabManager.OnVanillaPrefabsAvailable-=Register;
                Logger.LogInfo("Registrado TallazaThorHelmet | encaixe HelmetIron: "+nativeBounds+" | escala: "+baseScale+" | shader: "+shader.name+". Validação visual no personagem ainda necessária.");
            }
            catch(Exception error)
            {
                // Destroys only a prefab that was created but never added, so a half-built clone
                // does not stay around.
                if(prefab&&!registered)UnityEngine.Object.Destroy(prefab);
                PrefabManager.OnVanillaPrefabsAvailable-=Register;
                Logger.LogError("Falha ao registrar o Capacete de Thor: "+error);
            }
        }
        private static void AddPart(GameObject root,string name,Mesh mesh,Material material)
        {
            var part=new GameObject(name){layer=root.layer};
            part.transform.SetParent(root.transform,false);
            part.AddComponent<MeshFilter>().sharedMesh=mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial=material;
        }
        private static Texture2D LoadTexture(string path,bool mipmaps)
        {
            // The 2×2 size is only a starting point, because LoadImage resizes the texture to the
            // image.
            var texture=new Texture2D(2,2,TextureFormat.RGBA32,mipmaps){name=Path.GetFileNameWithoutExtension(path)};
            if(!texture.LoadImage(File.ReadAllBytes(path)))throw new InvalidDataException("Textura inválida: "+path);
            return texture;
        }
        private static Mesh LoadMesh(string path,bool doubleSided)
        {
            // Vertices holds 8 floats per vertex: position xyz, normal xyz and uv. Count is the
            // vertex count after the optional back faces.
            var source=ShieldMeshData.Read(File.ReadAllBytes(path));
            if(doubleSided)source=source.WithBackFaces();
            var vertices=new Vector3[source.Count];
            var normals=new Vector3[source.Count];
            var uv=new Vector2[source.Count];
            var colors=new Color32[source.Count];
            for(int i=0;i<source.Count;i++)
            {
                int o=i*8;
                vertices[i]=new Vector3(source.Vertices[o],source.Vertices[o+1],source.Vertices[o+2]);
                normals[i]=new Vector3(source.Vertices[o+3],source.Vertices[o+4],source.Vertices[o+5]);
                uv[i]=new Vector2(source.Vertices[o+6],source.Vertices[o+7]);
                // Vertex colors are set to opaque white, so shaders that multiply by vertex color
                // leave the texture unchanged.
                colors[i]=new Color32(255,255,255,255);
            }
            // Switches to 32-bit indices above 65535 vertices, because 16-bit indices cannot
            // address more.
            var mesh=new Mesh{name=Path.GetFileNameWithoutExtension(path),indexFormat=vertices.Length>65535?UnityEngine.Rendering.IndexFormat.UInt32:UnityEngine.Rendering.IndexFormat.UInt16};
            mesh.vertices=vertices;mesh.normals=normals;mesh.uv=uv;mesh.colors32=colors;mesh.triangles=source.Indices;
            // Tangents are rebuilt from the uvs, and UploadMeshData(true) frees the CPU copy, so
            // the mesh can no longer be read or edited afterwards.
            mesh.RecalculateBounds();mesh.RecalculateTangents();mesh.UploadMeshData(true);
            return mesh;
        }
        private static bool Finite(Vector3 v)=>Finite(v.x)&&Finite(v.y)&&Finite(v.z);
        private static bool Finite(float v)=>!float.IsNaN(v)&&!float.IsInfinity(v);
        /// <summary>
        /// Accepts a size only when every axis is finite and strictly between 0.01 and 2.
        /// </summary>
        private static bool ValidSize(Vector3 v)=>Finite(v)&&v.x>.01f&&v.y>.01f&&v.z>.01f&&v.x<2&&v.y<2&&v.z<2;
        /// <summary>
        /// Clamps each axis to 0.5–2, and any NaN or infinity gives (1,1,1). Example: (3,0.2,1)
        /// becomes (2,0.5,1).
        /// </summary>
        private static Vector3 SafeScale(Vector3 v)=>Finite(v)?new Vector3(Mathf.Clamp(v.x,.5f,2),Mathf.Clamp(v.y,.5f,2),Mathf.Clamp(v.z,.5f,2)):Vector3.one;
        /// <summary>
        /// Transforms the eight corners of each renderer's local bounds into root space and grows
        /// one box around them all. An empty list returns zero-size bounds, which ValidSize
        /// rejects.
        /// </summary>
        private static Bounds LocalBounds(Transform root,List<Renderer> renderers)
        {
            bool first=true;Bounds result=new Bounds();
            foreach(var renderer in renderers)
            {
                Bounds local=renderer.localBounds;Vector3 c=local.center,e=local.extents;
                for(int i=0;i<8;i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign on x, y and z, so i from 0 to 7 covers
                    // every corner.
                    Vector3 p=c+Vector3.Scale(e,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
                    p=root.InverseTransformPoint(renderer.transform.TransformPoint(p));
                    if(first){result=new Bounds(p,Vector3.zero);first=false;}else result.Encapsulate(p);
                }
            }
            return result;
        }
        /// <summary>
        /// Unsubscribing here keeps the event from calling a destroyed plugin.
        /// </summary>
        private void OnDestroy(){HelmetSynergy.Stop();PrefabManager.OnVanillaPrefabsAvailable-=Register;}
        /// <summary>
        /// Public fields with [Serializable] are what JsonUtility fills from the fit JSON.
        /// </summary>
        [Serializable]public sealed class FitMetadata{public Vector3 center;public Vector3 size;}
    }

    /// <summary>
    /// Creates a glow child for the eye mesh and sets its brightness every frame. The pulse values
    /// are polled from other plugins by reflection.
    /// </summary>
    public sealed class HelmetEyes:MonoBehaviour
    {
        /// <summary>
        /// Static because the plugin sets it once in Awake, before any instance starts.
        /// </summary>
        private static Mesh mesh;
        private static ConfigEntry<bool> enabledEyes;
        private static ConfigEntry<float> intensity;
        private Texture2D colorTexture;
        private Material glow;
        private Player owner;
        /// <summary>
        /// Replaced by the first ReadRunes call.
        /// </summary>
        private float matchedIntensity=5f;
        private int quality=1;
        /// <summary>
        /// Time when ReadRunes may next run; it starts at zero, so the first LateUpdate reads at
        /// once.
        /// </summary>
        private float nextRead;
        private float charge;
        private bool powerActive;
        internal static void Configure(ThorHelmetPlugin plugin)
        {
            enabledEyes=plugin.Config.Bind("Effects","PulsingEyes",true,"Olhos ciano pulsantes. Reinicie após alterar.");
            // Values outside 0.5–5 are clamped by the config range, and HelmetPulseRules clamps to
            // the same range again.
            intensity=plugin.Config.Bind("Effects","RuneIntensity",5f,new ConfigDescription("Intensidade usada sem os outros mods. Com Mjölnir, acompanha Effects.RuneIntensity dele; sem Mjölnir, acompanha o escudo quando disponível.",new AcceptableValueRange<float>(.5f,5f)));
        }
        internal static void SetMesh(Mesh value){mesh=value;}
        private void Start()
        {
            // Disabling the component stops LateUpdate, so the glow never appears and nothing else
            // is allocated.
            if(enabledEyes==null||!enabledEyes.Value||!mesh){enabled=false;return;}
            Shader unlit=Shader.Find("Sprites/Default");
            if(!unlit){Debug.LogWarning("[ThorHelmet] Shader dos olhos indisponível. O capacete continua funcional.");enabled=false;return;}
            colorTexture=new Texture2D(1,1,TextureFormat.RGBA32,false){name="ThorHelmet_RuneCyan"};
            // A 1×1 cyan texture supplies the base color. Apply with true drops its CPU copy.
            colorTexture.SetPixels32(new Color32[]{new Color32(56,224,255,255)});colorTexture.Apply(false,true);
            // Queue 3001 draws the glow after the opaque metal, which sits in the Geometry queue.
            glow=new Material(unlit){name="ThorHelmet_PulsingEyes",mainTexture=colorTexture,renderQueue=3001};
            // Filho próprio, com renderqueue acima do metal; não acompanha o LODGroup removido do casco.
            var part=new GameObject("ThorHelmet_EyeGlow"){layer=gameObject.layer};
            part.transform.SetParent(transform,false);
            part.AddComponent<MeshFilter>().sharedMesh=mesh;
            var renderer=part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial=glow;
            renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
            // Can stay null here (for example on the item prefab), and ReadRunes tries again.
            owner=GetComponentInParent<Player>();
        }
        /// <summary>
        /// True only when the member exists and is a boxed true. Null or other types give false.
        /// </summary>
        private static bool Flag(object value,string name){object raw=RuneMemberReader.Read(value,name);return raw is bool&&(bool)raw;}
        /// <summary>
        /// Resets all values on every call, then lays intensity sources over each other: own
        /// config, then the shield plugin, then the Mjolnir plugin. Charge, power state and quality
        /// are read only for the local player.
        /// </summary>
        private void ReadRunes()
        {
            matchedIntensity=intensity.Value;
            charge=0;quality=1;powerActive=false;
            try
            {
                // Uses the shield plugin's RuneIntensity when that plugin is loaded and has the
                // entry.
                if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.tallaza.thorshield",out PluginInfo shieldInfo)
                    &&shieldInfo.Instance
                    &&shieldInfo.Instance.Config.TryGetEntry("Effects","RuneIntensity",out ConfigEntry<float> shieldIntensity))
                    matchedIntensity=shieldIntensity.Value;
                Type mjolnirPlugin=RuneMemberReader.FindType("MyValheimMod.MjolnirPlugin");
                object active=mjolnirPlugin==null?null:RuneMemberReader.Read(mjolnirPlugin,"Active");
                // Without an active Mjolnir instance, the glow keeps the base pulse with no
                // charge, quality or power boost.
                if(active==null)return;
                if(RuneMemberReader.Read(active,"Config") is ConfigFile config
                    &&config.TryGetEntry("Effects","RuneIntensity",out ConfigEntry<float> value))
                    matchedIntensity=value.Value;
                if(!owner)owner=GetComponentInParent<Player>();
                // Remote players' helmets skip the meter and weapon reads, so their glow uses only
                // the intensity.
                if(!owner||owner!=Player.m_localPlayer)return;
                object meter=RuneMemberReader.Read(RuneMemberReader.Read(active,"Storm"),"Meter");
                object fraction=RuneMemberReader.Read(meter,"Fraction");
                // Any fraction value is converted to float. HelmetPulseRules clamps it to 0–1
                // later.
                if(fraction!=null)charge=Convert.ToSingle(fraction);
                // Any of the three flight, wings or strike flags turns on the 1.2× boost.
                powerActive=Flag(active,"Flight")||Flag(RuneMemberReader.Read(active,"Wings"),"Active")||Flag(RuneMemberReader.Read(active,"Strike"),"Casting");
                ItemDrop.ItemData weapon=owner.GetCurrentWeapon();
                var isMjolnir=mjolnirPlugin.GetMethod("IsMjolnir",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static);
                // Quality is taken only when the Mjolnir plugin says the equipped weapon is its
                // hammer. Otherwise it stays 1.
                if(weapon!=null&&isMjolnir!=null&&(bool)isMjolnir.Invoke(null,new object[]{weapon}))quality=weapon.m_quality;
            }
            catch{charge=0;quality=1;powerActive=false;}
        }
        private void LateUpdate()
        {
            if(!glow)return;
            // Reflection runs at most every 0.1 s, while the color updates every frame.
            if(Time.time>=nextRead){ReadRunes();nextRead=Time.time+.1f;}
            float gain=HelmetPulseRules.Gain(Time.time,matchedIntensity,charge,quality,powerActive);
            // The grey gain multiplies the cyan texture, so brightness changes while the hue stays
            // the same.
            glow.SetColor("_Color",new Color(gain,gain,gain,1));
        }
        /// <summary>
        /// Only the material and texture this instance created are destroyed. The mesh is shared
        /// and stays.
        /// </summary>
        private void OnDestroy()
        {
            if(glow)Destroy(glow);
            if(colorTexture)Destroy(colorTexture);
        }
    }

    public static class HelmetPulseRules
    {
        /// <summary>
        /// The pulse runs from 0 to 1 with a period of 2π/4.5, about 1.4 s. The base factor ranges
        /// from 0.12 to 3. The other factors are intensity clamped to 0.5–5, up to +20% for charge,
        /// +12% per quality step above 1 (capped at 4), and 1.2× when active. Full example:
        /// 3×5×1.2×1.36×1.2 = 29.376. The lowest value is 0.12×0.5 = 0.06.
        /// </summary>
        public static float Gain(float time,float intensity,float charge,int quality,bool active)
        {
            // Non-finite inputs fall back to neutral values: time 0, intensity 2 and charge 0.
            if(float.IsNaN(time)||float.IsInfinity(time))time=0;
            if(float.IsNaN(intensity)||float.IsInfinity(intensity))intensity=2;
            if(float.IsNaN(charge)||float.IsInfinity(charge))charge=0;
            float pulse=(float)(.5+.5*Math.Sin(time*4.5));
            return (.12f+2.88f*pulse*pulse)
                *Math.Max(.5f,Math.Min(5,intensity))
                *(1+Math.Max(0,Math.Min(1,charge))*.2f)
                *(1+.12f*(Math.Max(1,Math.Min(4,quality))-1))
                *(active?1.2f:1);
        }
    }
}
