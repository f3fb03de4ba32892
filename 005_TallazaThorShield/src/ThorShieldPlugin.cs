/*
 * Adds a gold-and-blue round shield item to the game by dressing a clone of the native black-metal
 * shield with a custom mesh and texture. Awake binds and migrates the configuration, builds the
 * mesh, texture and icon from files beside the plugin, then subscribes Register to the
 * vanilla-prefab event. Register swaps the clone's renderers for the new mesh, placing it from the
 * native attachment's bounds, and writes the balance values into the item data. Register keeps its
 * subscription until one attempt succeeds, and OnDestroy removes it.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace Tallaza.ThorShield {
[BepInPlugin("com.tallaza.thorshield", "Escudo de Thor — Tallaza", "1.3.5")]
[BepInDependency(Jotunn.Main.ModGuid)]
public sealed class ThorShieldPlugin : BaseUnityPlugin {
 /// <summary>
 /// The mesh, texture and icon are filled once in Awake and read later by Register. The registered
 /// flag makes repeated Register calls return at once after success.
 /// </summary>
 const string ItemId="TallazaThorShield"; Mesh shieldMesh; Texture2D shieldTexture; Sprite icon; bool registered;
 ConfigEntry<float> diameter,block,perLevel,parry,clearance,upperTilt; ConfigEntry<Vector3> offset,rotation; ConfigEntry<bool> lowPoly,pixelTexture; ConfigEntry<int> pixelResolution;
 void Awake() {
  ShieldRunes.Configure(this);
  ShieldSynergy.Start(this);
  lowPoly=Config.Bind("Style","LowPoly",true,"Use the lower-polygon, flat-shaded shield. False restores the original mesh. Restart after changes.");
  pixelTexture=Config.Bind("Style","PixelTexture",true,"Use a pixelated version of the original gold/blue texture. False restores the original texture filtering. Restart after changes.");
  pixelResolution=Config.Bind("Style","PixelResolution",128,new ConfigDescription("Pixelated texture size. Lower values make larger visible pixels.",new AcceptableValueRange<int>(32,512)));
  clearance=Config.Bind("Visual","ForearmClearanceMeters",0.05f,new ConfigDescription("Small outward clearance from the forearm in meters. Restart after changes.",new AcceptableValueRange<float>(0f,0.08f)));
  upperTilt=Config.Bind("Visual","UpperEdgeTiltDegrees",-25f,new ConfigDescription("Shield pitch correction relative to the native attachment, keeping the visual grip center stable. Restart after changes.",new AcceptableValueRange<float>(-60f,60f)));
  diameter=Config.Bind("Visual","DiameterMeters",0.76f,new ConfigDescription("Shield diameter in meters. Restart the game after changes.",new AcceptableValueRange<float>(0.5f,1.3f)));
  offset=Config.Bind("Visual","GripOffset",Vector3.zero,"Additional offset in the native shield attachment frame. Restart after changes.");
  rotation=Config.Bind("Visual","GripRotation",Vector3.zero,"Additional XYZ rotation in degrees. Restart after changes.");
  // Each migration stage changes a value only while it still equals an older default, so custom
  // values survive. A clearance left at 0.015 goes to 0.05 in stage 1, to 0.08 in stage 2 and back
  // to 0.05 in stage 3. The file is saved after every stage so that finished stages never run
  // again.
  var fitRevision=Config.Bind("Visual","FitRevision",0,"One-time migration of old default shield dimensions. Custom values are preserved.");if(fitRevision.Value<1){if(Mathf.Approximately(diameter.Value,0.88f))diameter.Value=0.76f;if(Mathf.Approximately(clearance.Value,0.015f))clearance.Value=0.05f;if(Mathf.Approximately(upperTilt.Value,6f))upperTilt.Value=12f;fitRevision.Value=1;Config.Save();}if(fitRevision.Value<2){if(Mathf.Approximately(upperTilt.Value,12f))upperTilt.Value=-25f;if(Mathf.Approximately(clearance.Value,0.05f))clearance.Value=0.08f;fitRevision.Value=2;Config.Save();}
  if(fitRevision.Value<3){if(Mathf.Approximately(clearance.Value,0.08f))clearance.Value=0.05f;fitRevision.Value=3;Config.Save();}
  block=Config.Bind("Balance","BlockArmor",78f,new ConfigDescription("Base block armor, before the native blocking skill.",new AcceptableValueRange<float>(1f,130f)));
  perLevel=Config.Bind("Balance","BlockArmorPerQuality",6f,new ConfigDescription("Block armor gained per quality level.",new AcceptableValueRange<float>(0f,20f)));
  parry=Config.Bind("Balance","ParryMultiplier",1.5f,new ConfigDescription("Native timed-block multiplier. This mod adds no automatic parry or invulnerability.",new AcceptableValueRange<float>(1f,2.5f)));
  // English and Portuguese get identical strings. Register uses these keys with a leading "$" for
  // the item name and description.
  LocalizationManager.Instance.GetLocalization().AddTranslation("English",new Dictionary<string,string>{{"tallaza_thorshield_name","Escudo de Thor"},{"tallaza_thorshield_description","Um escudo dourado com o emblema do deus do trovão.\n\nCriado por Tallaza."}});
  LocalizationManager.Instance.GetLocalization().AddTranslation("Portuguese",new Dictionary<string,string>{{"tallaza_thorshield_name","Escudo de Thor"},{"tallaza_thorshield_description","Um escudo dourado com o emblema do deus do trovão.\n\nCriado por Tallaza."}});
  try {
   var root=Path.GetDirectoryName(Info.Location);
   var modelPath=Path.Combine(root,lowPoly.Value?"ThorShield_LowPoly.meshbin":"ThorShield.meshbin");
   // The Prepare call receives the model path before the mesh file is read. Any error in this
   // block is logged, and Register is then never subscribed, so the item is not added.
   ShieldRunes.Prepare(modelPath);var data=ShieldMeshData.Read(File.ReadAllBytes(modelPath)).WithBackFaces();
   // 16-bit indices can address only 65,536 vertices, so larger meshes switch to 32-bit indices.
   shieldMesh=new Mesh{name="Tallaza_ThorShield",indexFormat=data.Count>65535?UnityEngine.Rendering.IndexFormat.UInt32:UnityEngine.Rendering.IndexFormat.UInt16};
   var vertices=new Vector3[data.Count];var normals=new Vector3[data.Count];var uvs=new Vector2[data.Count];var colors=new Color32[data.Count];
   // Each vertex takes eight floats: position (0 to 2), normal (3 to 5) and UV (6 to 7). Vertex 3
   // therefore starts at float 24.
   for(int i=0;i<data.Count;i++){int o=i*8;vertices[i]=new Vector3(data.Vertices[o],data.Vertices[o+1],data.Vertices[o+2]);normals[i]=new Vector3(data.Vertices[o+3],data.Vertices[o+4],data.Vertices[o+5]);uvs[i]=new Vector2(data.Vertices[o+6],data.Vertices[o+7]);colors[i]=new Color32(255,255,255,255);}
   // UploadMeshData(true) makes the mesh non-readable after upload. Register reads the mesh only
   // through its bounds, which are recalculated just before this call.
   shieldMesh.vertices=vertices;shieldMesh.normals=normals;shieldMesh.uv=uvs;shieldMesh.colors32=colors;shieldMesh.triangles=data.Indices;shieldMesh.RecalculateBounds();shieldMesh.RecalculateTangents();shieldMesh.UploadMeshData(true);
   shieldTexture=new Texture2D(2,2,TextureFormat.RGBA32,true);if(!ImageConversion.LoadImage(shieldTexture,File.ReadAllBytes(Path.Combine(root,"ThorShield_BaseColor.jpg"))))throw new Exception("Invalid shield texture");shieldTexture.name="Tallaza_ThorShield_BaseColor";
   // The clamp repeats the config range, so the pixel grid is always between 32 and 512 texels per
   // side.
   if(pixelTexture.Value){var source=shieldTexture;int resolution=Mathf.Clamp(pixelResolution.Value,32,512);var pixels=new Color32[resolution*resolution];
    // Each texel samples the centre of its cell and rounds every channel to 32 levels. A red of
    // 0.5 becomes Round(15.5) = 16, then 16/31 ≈ 0.516. Alpha is forced to 1.
    for(int y=0;y<resolution;y++)for(int x=0;x<resolution;x++){Color sample=source.GetPixelBilinear((x+.5f)/resolution,(y+.5f)/resolution);pixels[y*resolution+x]=new Color(Mathf.Round(sample.r*31)/31,Mathf.Round(sample.g*31)/31,Mathf.Round(sample.b*31)/31,1);}
    shieldTexture=new Texture2D(resolution,resolution,TextureFormat.RGBA32,false){name="Tallaza_ThorShield_Pixels",filterMode=FilterMode.Point};
    // Apply with true makes the pixel texture non-readable. The mipmapped source is destroyed
    // because only the pixel copy is used from here on.
    shieldTexture.SetPixels32(pixels);shieldTexture.Apply(false,true);UnityEngine.Object.Destroy(source);
   }
   var iconTexture=new Texture2D(2,2,TextureFormat.RGBA32,false);if(!ImageConversion.LoadImage(iconTexture,File.ReadAllBytes(Path.Combine(root,"ThorShield_Icon.png"))))throw new Exception("Invalid inventory icon");
   icon=Sprite.Create(iconTexture,new Rect(0,0,iconTexture.width,iconTexture.height),new Vector2(.5f,.5f),100);
   PrefabManager.OnVanillaPrefabsAvailable+=Register;Logger.LogInfo("Escudo de Thor 1.3.4 — Tallaza. Independent from Mjolnir.");
  }catch(Exception e){Logger.LogError("Could not prepare Thor's Shield: "+e);}
 }
 /// <summary>
 /// Runs on each vanilla-prefab event until one registration succeeds. If an attempt fails it is
 /// only logged, and the handler stays subscribed for the next event.
 /// </summary>
 void Register(){
  if(registered)return;
  try{
   var config=new ItemConfig{Name="$tallaza_thorshield_name",Description="$tallaza_thorshield_description",Enabled=true,Amount=1,CraftingStation="blackforge",RepairStation="blackforge",MinStationLevel=2,Icon=icon,
    Requirements=new[]{new RequirementConfig("BlackMetal",25,6,true),new RequirementConfig("Silver",10,3,true),new RequirementConfig("Thunderstone",3,1,true)}};
   var item=new CustomItem(ItemId,"ShieldBlackmetal",config);var clone=item.ItemPrefab;if(!clone)throw new Exception("Native ShieldBlackmetal clone unavailable");
   var attach=clone.transform.Find("attach");if(!attach)throw new Exception("Native shield attachment missing");
   var renderers=attach.GetComponentsInChildren<Renderer>(true);if(renderers.Length==0)throw new Exception("Native attachment has no reference renderer");
   var meshRenderers=new List<Renderer>();foreach(var r in renderers)if(r is MeshRenderer||r is SkinnedMeshRenderer)meshRenderers.Add(r);if(meshRenderers.Count==0)throw new Exception("Native shield has no mesh renderer");
   Bounds bounds=LocalBounds(attach,meshRenderers.ToArray());
   // The thinnest bounds axis is taken as the shield's facing. For sizes (0.9, 0.05, 0.8), x < y
   // fails and y < z holds, so the axis is 1 (up) and the helper up becomes right. The normal
   // flips when the centre lies more than 0.01 on its negative side.
   int axis=bounds.size.x<bounds.size.y?(bounds.size.x<bounds.size.z?0:2):(bounds.size.y<bounds.size.z?1:2);Vector3 normal=Axis(axis),up=(axis==1?Vector3.right:Vector3.up);if(Vector3.Dot(bounds.center,normal)<-0.01f)normal=-normal;
   // The first material that has a shader, across renderers in order, supplies the shader.
   Shader shader=null;foreach(var r in meshRenderers){foreach(var m in r.sharedMaterials)if(m&&m.shader){shader=m.shader;break;}if(shader)break;}if(!shader)throw new Exception("Native ShieldBlackmetal has no supported material shader");
   var material=new Material(shader){name="Tallaza_ThorShield_GoldBlue"};material.mainTexture=shieldTexture;material.mainTextureScale=Vector2.one;material.mainTextureOffset=Vector2.zero;
   if(material.HasProperty("_MainTex"))material.SetTexture("_MainTex",shieldTexture);if(material.HasProperty("_Color"))material.SetColor("_Color",Color.white);if(material.HasProperty("_Metallic"))material.SetFloat("_Metallic",.55f);
   if(material.HasProperty("_Glossiness"))material.SetFloat("_Glossiness",.35f);if(material.HasProperty("_Style"))material.SetFloat("_Style",0);if(material.HasProperty("_UseStyleTex"))material.SetFloat("_UseStyleTex",0);
   // Keywords, tags and blend settings force an opaque, depth-writing material even if the
   // borrowed shader was set up for cutout or blending.
   material.DisableKeyword("_NORMALMAP");material.DisableKeyword("_METALLICGLOSSMAP");material.DisableKeyword("_ALPHATEST_ON");material.DisableKeyword("_ALPHABLEND_ON");material.DisableKeyword("_ALPHAPREMULTIPLY_ON");material.SetOverrideTag("RenderType","Opaque");material.renderQueue=(int)UnityEngine.Rendering.RenderQueue.Geometry;
   if(material.HasProperty("_Cutoff"))material.SetFloat("_Cutoff",0);if(material.HasProperty("_Mode"))material.SetFloat("_Mode",0);if(material.HasProperty("_ZWrite"))material.SetFloat("_ZWrite",1);if(material.HasProperty("_SrcBlend"))material.SetFloat("_SrcBlend",(float)UnityEngine.Rendering.BlendMode.One);if(material.HasProperty("_DstBlend"))material.SetFloat("_DstBlend",(float)UnityEngine.Rendering.BlendMode.Zero);
   // DestroyImmediate removes the native visuals and their LOD groups at once rather than at the
   // end of the frame.
   foreach(var group in attach.GetComponentsInChildren<LODGroup>(true))UnityEngine.Object.DestroyImmediate(group);foreach(var r in renderers)UnityEngine.Object.DestroyImmediate(r);
   var visual=new GameObject("TallazaThorShieldVisual"){layer=attach.gameObject.layer};visual.transform.SetParent(attach,false);visual.AddComponent<MeshFilter>().sharedMesh=shieldMesh;visual.AddComponent<MeshRenderer>().sharedMaterial=material;
   // Each input passes through Safe with the same range and default as its config entry.
   visual.transform.localPosition=bounds.center+normal*Safe(clearance.Value,0,.08f,.05f)+offset.Value;
   // LookRotation points the mesh's local +Z along the outward normal. The tilt then pitches it
   // about local X, and the user rotation is applied last.
   visual.transform.localRotation=Quaternion.LookRotation(normal,up)*Quaternion.Euler(Safe(upperTilt.Value,-60,60,-25),0,0)*Quaternion.Euler(rotation.Value);
   // Scale maps the mesh's height (bounds Y) to the chosen diameter. A 2-unit-tall mesh at 0.76 m
   // gets a scale of 0.38. The 0.01 floor prevents division by zero.
   visual.transform.localScale=Vector3.one*(Safe(diameter.Value,.5f,1.3f,.76f)/Mathf.Max(.01f,shieldMesh.bounds.size.y));
   visual.AddComponent<ShieldRunes>();
   var black=new Texture2D(1,1,TextureFormat.RGBA32,false);black.SetPixel(0,0,new Color(.055f,.085f,.12f));black.Apply(false,true);
   var backMaterial=new Material(material){name="Tallaza_ThorShield_BackPlate"};backMaterial.mainTexture=black;if(backMaterial.HasProperty("_MainTex"))backMaterial.SetTexture("_MainTex",black);if(backMaterial.HasProperty("_Metallic"))backMaterial.SetFloat("_Metallic",.3f);
   // As a child of the visual, the back plate inherits its scale and rotation. It is sized to 94%
   // of the mesh's X and Y half-extents.
   var back=new GameObject("SolidBackPlate"){layer=visual.layer};back.transform.SetParent(visual.transform,false);back.AddComponent<MeshFilter>().sharedMesh=ShieldBacking.Create(shieldMesh.bounds.extents.x*.94f,shieldMesh.bounds.extents.y*.94f);back.AddComponent<MeshRenderer>().sharedMaterial=backMaterial;
   var shared=item.ItemDrop.m_itemData.m_shared;shared.m_name="$tallaza_thorshield_name";shared.m_description="$tallaza_thorshield_description";shared.m_icons=new[]{icon};shared.m_maxQuality=3;shared.m_weight=5;
   // Block, per-quality block and parry values are clamped again here and replaced with defaults
   // if they are NaN or infinite.
   shared.m_blockPower=Safe(block.Value,1,130,78);shared.m_blockPowerPerLevel=Safe(perLevel.Value,0,20,6);shared.m_timedBlockBonus=Safe(parry.Value,1,2.5f,1.5f);
   shared.m_deflectionForce=50;shared.m_deflectionForcePerLevel=0;shared.m_movementModifier=-.05f;shared.m_useDurability=true;shared.m_maxDurability=200;shared.m_durabilityPerLevel=50;
   // The handler unsubscribes only after ItemManager accepts the item.
   if(!ItemManager.Instance.AddItem(item))throw new Exception("Jotunn rejected the shield item");registered=true;PrefabManager.OnVanillaPrefabsAvailable-=Register;
   Logger.LogInfo("Registered TallazaThorShield | native grip bounds: "+bounds+" | outward normal: "+normal+" | shader: "+shader.name+" | texture: "+shieldTexture.width+"x"+shieldTexture.height+" | diameter: "+diameter.Value);
  }catch(Exception e){Logger.LogError("Thor's Shield registration failed: "+e);}
 }
 /// <summary>
 /// Returns the fallback for NaN or infinity and otherwise clamps the value. Safe(200, 1, 130, 78)
 /// gives 130.
 /// </summary>
 static float Safe(float v,float lo,float hi,float fallback)=>float.IsNaN(v)||float.IsInfinity(v)?fallback:Mathf.Clamp(v,lo,hi);
 static Vector3 Axis(int n)=>n==0?Vector3.right:(n==1?Vector3.up:Vector3.forward);
 /// <summary>
 /// Builds one box, in root's local space, that holds every renderer's local bounding box. It
 /// returns an empty default Bounds when the array is empty.
 /// </summary>
 static Bounds LocalBounds(Transform root,Renderer[] renderers){bool first=true;Bounds bounds=new Bounds();
  // Bits 0, 1 and 2 of i pick the sign on X, Y and Z, so i = 5 gives the corner (+1, −1, +1). Each
  // corner goes to world space and then into root's space. The first corner starts the box at zero
  // size.
  foreach(var renderer in renderers){var local=renderer.localBounds;for(int i=0;i<8;i++){Vector3 point=local.center+Vector3.Scale(local.extents,new Vector3((i & 1)==0?-1:1,(i & 2)==0?-1:1,(i & 4)==0?-1:1));point=root.InverseTransformPoint(renderer.transform.TransformPoint(point));if(first){bounds=new Bounds(point,Vector3.zero);first=false;}else bounds.Encapsulate(point);}}
  return bounds;}
 /// <summary>
 /// Unsubscribing here stops Register from running after the plugin is destroyed.
 /// </summary>
 void OnDestroy(){ShieldSynergy.Stop();PrefabManager.OnVanillaPrefabsAvailable-=Register;}
}
}
