/*
 * Adds a craftable cape item to the game through Jötunn. The cape uses a custom skinned mesh that
 * is bound to the skeleton and shader of a vanilla chest armor. Awake registers English and
 * Portuguese strings, then waits for the vanilla prefabs. Register loads the mesh, texture, icon
 * and bone-name list from the plugin folder, clones CapeDeerHide, replaces its attach_ children
 * with one skinned renderer plus CapeMotion, clears set bonuses and adds the item. Any exception
 * destroys the partly built prefab and is logged. CapeMotion works on a per-instance copy of the
 * mesh and sways its vertices each frame from movement speed and turn rate.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using BepInEx;using Jotunn.Configs;using Jotunn.Entities;using Jotunn.Managers;using UnityEngine;
namespace Tallaza.ThorCape{[BepInPlugin("com.tallaza.thorcape","Capa de Thor","0.1.6")][BepInDependency(Jotunn.Main.ModGuid,BepInDependency.DependencyFlags.HardDependency)]
public sealed class ThorCapePlugin:BaseUnityPlugin{const string ItemId="TallazaThorCape";
void Awake(){var loc=LocalizationManager.Instance.GetLocalization();string lang="English";
loc.AddTranslation(ref lang,new Dictionary<string,string>{["tallaza_thorcape_name"]="Thor's Cape",["tallaza_thorcape_description"]="Midnight-blue cloth with aged gold and a fur collar. Created by Tallaza."});
lang="Portuguese";loc.AddTranslation(ref lang,new Dictionary<string,string>{["tallaza_thorcape_name"]="Capa de Thor",["tallaza_thorcape_description"]="Tecido azul noturno com ouro envelhecido e gola de pele. Criado por Tallaza."});
PrefabManager.OnVanillaPrefabsAvailable+=Register;}
/// <summary>
/// The handler unsubscribes itself first, so the item is built at most once even if the event fires
/// again.
/// </summary>
void Register(){PrefabManager.OnVanillaPrefabsAvailable-=Register;GameObject item=null;
try{string folder=Path.GetDirectoryName(Info.Location);Mesh mesh=LoadMesh(Path.Combine(folder,"ThorCape.skinbin"));Texture2D baseColor=LoadTexture(Path.Combine(folder,"ThorCape_BaseColor.jpg"));Texture2D icon=LoadTexture(Path.Combine(folder,"ThorCape_Icon.png"));
Sprite sprite=Sprite.Create(icon,new Rect(0,0,icon.width,icon.height),new Vector2(.5F,.5F));string[] names=File.ReadAllLines(Path.Combine(folder,"ThorArmor_Bones.txt"));
GameObject donor=PrefabManager.Instance.GetPrefab("ArmorIronChest");
// Takes the first child renderer that has a root bone and a material and whose bone count equals
// the number of names in the bone file.
SkinnedMeshRenderer donorRenderer=donor?donor.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r=>r.rootBone&&r.sharedMaterial&&r.bones.Length==names.Length):null;
if(!donorRenderer)throw new InvalidOperationException("Esqueleto de referência indisponível.");
// ResolveBones reorders the donor's bones to the order in the name file, which is the order the
// mesh's bone indices refer to.
Transform[] bones=ResolveBones(names,donorRenderer.bones);Material material=MakeMaterial(donorRenderer.sharedMaterial,baseColor,"ThorCape_Fabric");
var config=new ItemConfig{Name="$tallaza_thorcape_name",Description="$tallaza_thorcape_description",Icon=sprite,Enabled=true,Amount=1,CraftingStation="forge",RepairStation="forge",MinStationLevel=3,
Requirements=new[]{new RequirementConfig("TrollHide",10,4,true),new RequirementConfig("Silver",6,2,true),new RequirementConfig("Thunderstone",1,0,true)}};
// item is assigned before the null check so the catch block can destroy a prefab that was created
// but not finished.
var capeItem=new CustomItem(ItemId,"CapeDeerHide",config);item=capeItem.ItemPrefab;
if(!item)throw new InvalidOperationException("CapeDeerHide indisponível.");
// ToArray takes a snapshot of the children first, because destroying children while enumerating
// the transform would change the collection being iterated.
foreach(Transform t in item.transform.Cast<Transform>().Where(t=>t.name.StartsWith("attach_",StringComparison.Ordinal)).ToArray())DestroyImmediate(t.gameObject);
var root=new GameObject("attach_skin"){layer=item.layer};root.transform.SetParent(item.transform,false);
AddPart(root.transform,"ThorCape_Skinned",mesh,material,bones,donorRenderer.rootBone);root.AddComponent<CapeMotion>();root.SetActive(false);
var data=capeItem.ItemDrop.m_itemData.m_shared;if(data.m_itemType!=ItemDrop.ItemData.ItemType.Shoulder)throw new InvalidOperationException("O prefab de referência não usa o slot de capa.");
// Clears the set fields copied from CapeDeerHide, so the cape does not inherit a set bonus.
data.m_setName="";data.m_setSize=0;data.m_setStatusEffect=null;
if(!ItemManager.Instance.AddItem(capeItem))throw new InvalidOperationException("Jötunn recusou a capa.");
Logger.LogInfo("Capa de Thor registrada no slot de capa.");}
catch(Exception ex){if(item)UnityEngine.Object.Destroy(item);Logger.LogError("Falha ao registrar a Capa de Thor: "+ex);}}
/// <summary>
/// Removes the handler in case the plugin is destroyed before vanilla prefabs become available.
/// </summary>
void OnDestroy(){PrefabManager.OnVanillaPrefabsAvailable-=Register;}
/// <summary>
/// Only the donor's shader is reused, not its property values, so every property is set explicitly.
/// Each HasProperty check skips properties the shader does not declare.
/// </summary>
static Material MakeMaterial(Material source,Texture2D texture,string name){var result=new Material(source.shader){name=name};result.mainTexture=texture;result.mainTextureScale=Vector2.one;result.mainTextureOffset=Vector2.zero;
if(result.HasProperty("_MainTex"))result.SetTexture("_MainTex",texture);if(result.HasProperty("_Color"))result.SetColor("_Color",Color.white);
// _Cull is set to back-face culling; the mesh supplies its own back faces.
if(result.HasProperty("_Metallic"))result.SetFloat("_Metallic",.04F);if(result.HasProperty("_Glossiness"))result.SetFloat("_Glossiness",.1F);if(result.HasProperty("_Cull"))result.SetFloat("_Cull",(float)UnityEngine.Rendering.CullMode.Back);
if(result.HasProperty("_TwoSidedNormals"))result.SetFloat("_TwoSidedNormals",0F);if(result.HasProperty("_MetalGloss"))result.SetFloat("_MetalGloss",.1F);if(result.HasProperty("_UseGlossmap"))result.SetFloat("_UseGlossmap",0F);
if(result.HasProperty("_BumpScale"))result.SetFloat("_BumpScale",0F);if(result.HasProperty("_UseStyles"))result.SetFloat("_UseStyles",0F);if(result.HasProperty("_Style"))result.SetFloat("_Style",0F);
// Turns off normal-map, gloss-map and alpha keywords, so the shader uses its plain opaque variant
// with only the base color texture.
if(result.HasProperty("_UseStyleTex"))result.SetFloat("_UseStyleTex",0F);foreach(var k in new[]{"_NORMALMAP","_METALLICGLOSSMAP","_ALPHATEST_ON","_ALPHABLEND_ON","_ALPHAPREMULTIPLY_ON"})result.DisableKeyword(k);
// Forced opaque in the geometry queue with depth writes.
result.SetOverrideTag("RenderType","Opaque");result.renderQueue=(int)UnityEngine.Rendering.RenderQueue.Geometry;if(result.HasProperty("_Mode"))result.SetFloat("_Mode",0F);if(result.HasProperty("_ZWrite"))result.SetFloat("_ZWrite",1F);return result;}
static void AddPart(Transform root,string name,Mesh mesh,Material material,Transform[] bones,Transform rootBone){
// The bone array must match bindposes one to one, because each bone index in the weights selects
// both a bone and its bindpose.
if(bones==null||bones.Length!=mesh.bindposes.Length||bones.Any(b=>!b)||!rootBone)throw new InvalidOperationException("Ossos incompatíveis: "+name);
var o=new GameObject(name);o.SetActive(false);o.layer=root.gameObject.layer;o.transform.SetParent(root,false);
// The object is inactive and the renderer is disabled while they are configured, and both are
// switched on only after the mesh, bones and bounds are set.
var r=o.AddComponent<SkinnedMeshRenderer>();r.enabled=false;r.rootBone=rootBone;r.bones=bones;r.sharedMesh=mesh;r.sharedMaterial=material;r.quality=SkinQuality.Bone4;r.updateWhenOffscreen=true;
r.localBounds=new Bounds(new Vector3(0,1.25F,0),new Vector3(3,3,3));r.enabled=true;o.SetActive(true);}
/// <summary>
/// Lookup is by exact name. If the source has duplicate names, the last one wins. Any name that is
/// missing throws. For example, names ["Hips","Spine"] give an array whose entries 0 and 1 are the
/// donor transforms with those names.
/// </summary>
internal static Transform[] ResolveBones(string[] names,Transform[] source){if(source==null)throw new InvalidOperationException("Esqueleto nativo ausente.");var found=new Dictionary<string,Transform>(StringComparer.Ordinal);
foreach(var t in source)if(t)found[t.name]=t;var ordered=new Transform[names.Length];for(int i=0;i<names.Length;i++)if(!found.TryGetValue(names[i],out ordered[i]))
throw new InvalidOperationException("Osso nativo ausente: "+names[i]);return ordered;}
/// <summary>
/// The 2×2 size is a placeholder. LoadImage resizes the texture to the file's dimensions, and
/// mipmaps are enabled.
/// </summary>
static Texture2D LoadTexture(string path){var tex=new Texture2D(2,2,TextureFormat.RGBA32,true);tex.name=Path.GetFileNameWithoutExtension(path);
if(!ImageConversion.LoadImage(tex,File.ReadAllBytes(path)))throw new InvalidDataException("Textura inválida: "+path);return tex;}
/// <summary>
/// Builds a two-sided mesh by doubling the geometry. Vertices n to 2n−1 copy vertices 0 to n−1 with
/// the normal flipped, and the second half of the triangles uses them with reversed winding. For
/// example, with n=100 the triangle (0,1,2) gets the back face (100,102,101).
/// </summary>
static Mesh LoadMesh(string path){var s=Tallaza.ThorLegwear.SkinData.Read(File.ReadAllBytes(path));int n=s.Count;
var vertices=new Vector3[n*2];var normals=new Vector3[n*2];var uvs=new Vector2[n*2];var colors=new Color32[n*2];var weights=new BoneWeight[n*2];
// Each vertex takes 8 floats (position xyz, normal xyz, uv) and 4 bone-index/weight pairs, so
// vertex i starts at 8i and 4i.
for(int i=0;i<n;i++){int f=i*8,b=i*4;var p=new Vector3(s.Vertices[f],s.Vertices[f+1],s.Vertices[f+2]);
var front=new Vector3(s.Vertices[f+3],s.Vertices[f+4],s.Vertices[f+5]);vertices[i]=vertices[i+n]=p;normals[i]=front;normals[i+n]=-front;
uvs[i]=uvs[i+n]=new Vector2(s.Vertices[f+6],s.Vertices[f+7]);colors[i]=colors[i+n]=new Color32(255,255,255,255);
var weight=new BoneWeight{boneIndex0=s.BoneIndices[b],boneIndex1=s.BoneIndices[b+1],boneIndex2=s.BoneIndices[b+2],boneIndex3=s.BoneIndices[b+3],
weight0=s.Weights[b],weight1=s.Weights[b+1],weight2=s.Weights[b+2],weight3=s.Weights[b+3]};weights[i]=weights[i+n]=weight;}
var triangles=new int[s.Indices.Length*2];Array.Copy(s.Indices,triangles,s.Indices.Length);
for(int i=0;i<s.Indices.Length;i+=3){int j=s.Indices.Length+i;triangles[j]=s.Indices[i]+n;triangles[j+1]=s.Indices[i+2]+n;triangles[j+2]=s.Indices[i+1]+n;}
// Bindposes are stored row-major: element (r,c) of bone b is at b*16+r*4+c.
var poses=new Matrix4x4[s.BoneCount];for(int b=0;b<poses.Length;b++)for(int r=0;r<4;r++)for(int c=0;c<4;c++)poses[b][r,c]=s.Bindposes[b*16+r*4+c];
// SkinData allows up to 60000 vertices, so doubling can give 120000. That is beyond 16-bit
// indices, so 32-bit indices are chosen above 65535.
var mesh=new Mesh{name=Path.GetFileNameWithoutExtension(path),indexFormat=vertices.Length>65535?UnityEngine.Rendering.IndexFormat.UInt32:UnityEngine.Rendering.IndexFormat.UInt16};mesh.vertices=vertices;mesh.normals=normals;mesh.uv=uvs;mesh.colors32=colors;mesh.boneWeights=weights;mesh.bindposes=poses;mesh.triangles=triangles;
// UploadMeshData(false) keeps the CPU-side data readable, which CapeMotion needs when it copies
// the mesh and reads its vertices.
mesh.RecalculateBounds();mesh.RecalculateTangents();mesh.UploadMeshData(false);return mesh;}}

public sealed class CapeMotion:MonoBehaviour{SkinnedMeshRenderer cape;Mesh animatedMesh;Vector3[] rest,vertices;float[] freedom;Vector3 lastPosition,lastForward;
float speed,turn,phase,hemTurn,hemPace,turnVelocity,paceVelocity;

void Start(){cape=GetComponentInChildren<SkinnedMeshRenderer>();if(!cape||!cape.sharedMesh){enabled=false;return;}
animatedMesh=Instantiate(cape.sharedMesh);animatedMesh.MarkDynamic();rest=animatedMesh.vertices;vertices=new Vector3[rest.Length];freedom=new float[rest.Length];
// freedom is 1 at mesh height y≤0.53 and 0 at y≥1.6, with a smoothstep between. For example,
// y=1.065 gives 0.5. Vertices near the shoulders stay put and the hem moves most.
for(int i=0;i<rest.Length;i++)freedom[i]=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.53F,1.6F,rest[i].y));
// The renderer switches to the per-instance copy, so edits to its vertices never touch the shared
// mesh.
lastPosition=transform.position;lastForward=transform.forward;cape.sharedMesh=animatedMesh;}

void LateUpdate(){if(!animatedMesh)return;float dt=Time.deltaTime;if(dt<=0)return;
// blend = 1−e^(−6dt) gives frame-rate independent smoothing. At 60 fps it is about 0.095 per
// frame.
var planar=transform.position-lastPosition;planar.y=0;var forward=transform.forward;float blend=1-Mathf.Exp(-6*dt);
// A horizontal jump of 2 units or more in one frame (sqrMagnitude ≥ 4) counts as zero speed.
// Otherwise speed is capped at 8.
float rawSpeed=planar.sqrMagnitude<4?Mathf.Clamp(planar.magnitude/dt,0,8):0;speed=Mathf.Lerp(speed,rawSpeed,blend);
// The turn rate is normalized so that 240°/s maps to ±1.
float rawTurn=Vector3.SignedAngle(lastForward,forward,Vector3.up)/dt;turn=Mathf.Lerp(turn,Mathf.Clamp(rawTurn/240,-1,1),blend);
lastPosition=transform.position;lastForward=forward;float pace=Mathf.InverseLerp(0,6,speed);
hemTurn=Mathf.SmoothDamp(hemTurn,turn,ref turnVelocity,.22F,8,dt);hemPace=Mathf.SmoothDamp(hemPace,pace,ref paceVelocity,.26F,8,dt);
phase=Mathf.Repeat(phase+dt*Mathf.Lerp(2.5F,10F,pace),Mathf.PI*2);
// Each vertex blends the direct values with the lagged hem values by its freedom, so the top
// follows at once and the hem trails.
for(int i=0;i<rest.Length;i++){var v=rest[i];float f=freedom[i],yaw=Mathf.Lerp(turn,hemTurn,f),stride=Mathf.Lerp(pace,hemPace,f);
// The phase shifts with freedom and x, so the wave travels down and across the cape instead of
// moving it all at once.
float phaseOffset=phase-5.8F*f+5.5F*v.x,wave=Mathf.Sin(phaseOffset),trail=.5F+.5F*Mathf.Cos(phaseOffset+1.3F),f2=f*f;
// horizontal grows on the side where x*yaw is positive, so a turn pulls that side back and lifts
// it more.
v.x+=f*(.016F+.027F*stride)*wave-f2*.15F*yaw;float horizontal=Mathf.Clamp01(.5F+1.4F*v.x*yaw);
v.z-=f*(.004F+.029F*stride+(.010F+.052F*stride)*trail)+f2*.065F*Mathf.Abs(yaw)*horizontal;
v.y+=f2*(.019F*wave+.043F*stride+.035F*Mathf.Abs(yaw)*horizontal);vertices[i]=v;}
animatedMesh.vertices=vertices;}
/// <summary>
/// The mesh copy was created by Instantiate in Start, so it is destroyed here.
/// </summary>
void OnDestroy(){if(animatedMesh)Destroy(animatedMesh);}}}
