/*
 * Builds a ring of glowing rune strokes laid over a shield mesh and animates their brightness, and
 * also loads that mesh from a binary file and builds a closed elliptical backing mesh. Configure
 * binds the settings. Prepare then reads the mesh file once into one static rune mesh shared by
 * every component. In Start each ShieldRunes component draws that mesh through its own cyan
 * material. LateUpdate reads hammer state by reflection through RuneMemberReader, at most every
 * 0.1 seconds, and passes it to ShieldRunePulseRules.Gain to tint the material each frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace Tallaza.ThorShield;

public sealed class ShieldRunes : MonoBehaviour
{
    private static Mesh runeMesh;
    private static ConfigEntry<bool> enabledRunes;
    private static ConfigEntry<float> intensity;
    private Texture2D runeColor;
    private Material glow;
    private MeshRenderer overlay;
    private Player owner;
    private float nextRead, charge;
    private float matchedIntensity = 5f;
    private int quality = 1;
    private bool powerActive;
    /// <summary>
    /// Must run before any Start or ReadHammerRunes call, since both dereference enabledRunes and
    /// intensity directly.
    /// </summary>
    internal static void Configure(ThorShieldPlugin plugin)
    {
        enabledRunes = plugin.Config.Bind("Effects","PulsingRunes",true,"Blue pulsing runes on the shield border. Restart after changes.");
        intensity = plugin.Config.Bind("Effects","RuneIntensity",5.0f,
            new ConfigDescription("Fallback rune intensity when Mjolnir is unavailable. With Mjolnir installed, uses its RuneIntensity setting.",
            new AcceptableValueRange<float>(0.5f,5f)));
        // One-time migration: while the stored revision is below 1, a saved intensity of 1 becomes
        // 5; the revision is then stored as 1 and saved, so this runs only once.
        var revision = plugin.Config.Bind("Effects","RuneRevision",0,"Rune intensity default migration.");
        if(revision.Value < 1)
        {
            if(Mathf.Approximately(intensity.Value,1f)) intensity.Value = 5f;
            revision.Value = 1;
            plugin.Config.Save();
        }
    }
    /// <summary>
    /// Builds 16 runes spaced evenly on an ellipse at 84% of the shield's half-extents, each stroke
    /// a thin quad just above the surface. Exceptions from reading or parsing the file propagate to
    /// the caller.
    /// </summary>
    internal static void Prepare(string path)
    {
        var d = ShieldMeshData.Read(System.IO.File.ReadAllBytes(path));
        var verts = new List<Vector3>();var tris = new List<int>();
        // rx and ry are the largest absolute X and Y across all vertices, which are 8 floats
        // apart.
        float rx=0,ry=0;
        for(int i=0;i<d.Count;i++){rx=Mathf.Max(rx,Mathf.Abs(d.Vertices[i*8]));ry=Mathf.Max(ry,Mathf.Abs(d.Vertices[i*8+1]));}
        // Points are stroke endpoints in a -1 to 1 box, read in pairs, so each list needs an even
        // length.
        var runes = new[]{
            new[]{new Vector2(0,-1),new Vector2(0,1),new Vector2(0,.9f),new Vector2(.65f,.35f),new Vector2(0,.05f),new Vector2(.65f,-.45f)},
            new[]{new Vector2(0,-1),new Vector2(0,1),new Vector2(-.65f,.2f),new Vector2(0,.85f),new Vector2(0,.85f),new Vector2(.65f,.2f)},
            new[]{new Vector2(-.6f,-1),new Vector2(.6f,1),new Vector2(-.6f,1),new Vector2(.6f,-1)},
            new[]{new Vector2(0,-1),new Vector2(0,1),new Vector2(0,.8f),new Vector2(.65f,.3f),new Vector2(.65f,.3f),new Vector2(0,-.1f)}};
        // X uses sine and Y cosine, so rune 0 sits at the top; shape r mod 4 repeats each rune
        // four times around the ring.
        for(int r=0;r<16;r++) {
            float angle=r*Mathf.PI*2/16f;
            var center=new Vector2(Mathf.Sin(angle)*rx*.84f,Mathf.Cos(angle)*ry*.84f);
            var shape=runes[r%runes.Length];
            for(int s=0;s<shape.Length;s+=2) {
                var a=center+shape[s]*.025f;var b=center+shape[s+1]*.025f;
                // The perpendicular is scaled to 0.0024, so each stroke becomes a quad 0.0048
                // wide.
                var normal=new Vector2(-(b-a).y,(b-a).x).normalized*.0024f;
                var p=new[]{a-normal,a+normal,b+normal,b-normal};
                // Each quad sits flat at the highest surface under any corner plus 0.004, so no
                // corner sinks into a curved shield. Surface never returns below -0.5, so the
                // starting -1 is always replaced.
                float z=-1;foreach(var q in p)z=Mathf.Max(z,Surface(d,q));z+=.004f;
                int first=verts.Count;foreach(var q in p)verts.Add(new Vector3(q.x,q.y,z));
                // Each quad gets both winding orders, so it has front faces on both sides.
                tris.AddRange(new[]{first,first+1,first+2,first,first+2,first+3,first+2,first+1,first,first+3,first+2,first});
            }
        }
        runeMesh=new Mesh{name="ThorShield_BorderRunes"};
        runeMesh.SetVertices(verts);runeMesh.SetTriangles(tris,0);
        var colors=new Color32[verts.Count]; for(int i=0;i<colors.Length;i++)colors[i]=new Color32(255,255,255,255);
        runeMesh.colors32=colors;
        // Passing true frees the CPU copy, so scripts can no longer read the shared mesh's data.
        runeMesh.RecalculateNormals();runeMesh.RecalculateBounds();runeMesh.UploadMeshData(true);
    }
    /// <summary>
    /// Projects every triangle onto XY and uses barycentric weights to interpolate Z at p, keeping
    /// the largest Z where triangles overlap. Triangles with near-zero projected area are skipped.
    /// </summary>
    private static float Surface(ShieldMeshData data,Vector2 p)
    {
        float best=-1;
        for(int i=0;i<data.Indices.Length;i+=3)
        {
            var a=Vertex(data,data.Indices[i]);var b=Vertex(data,data.Indices[i+1]);var c=Vertex(data,data.Indices[i+2]);
            float den=(b.y-c.y)*(a.x-c.x)+(c.x-b.x)*(a.y-c.y);
            if(Mathf.Abs(den)<1e-7f)continue;
            float wa=((b.y-c.y)*(p.x-c.x)+(c.x-b.x)*(p.y-c.y))/den;
            float wb=((c.y-a.y)*(p.x-c.x)+(a.x-c.x)*(p.y-c.y))/den;
            float wc=1-wa-wb;
            // Edges count as inside because the test uses >=. At a centroid each weight is 1/3,
            // giving the mean Z.
            if(wa>=0&&wb>=0&&wc>=0)best=Mathf.Max(best,wa*a.z+wb*b.z+wc*c.z);
        }
        // When no triangle contains p, or every hit lies below -0.5, the height falls back to
        // 0.084.
        return best<-.5f?.084f:best;
    }
    private static Vector3 Vertex(ShieldMeshData d,int i)
    {
        int o=i*8;return new Vector3(d.Vertices[o],d.Vertices[o+1],d.Vertices[o+2]);
    }
    /// <summary>
    /// Disables itself if runes are off, if Prepare never ran, or if the shader is missing.
    /// Otherwise it makes a per-instance 1x1 cyan texture and material and a shadowless child on
    /// the same layer.
    /// </summary>
    private void Start()
    {
        if(!enabledRunes.Value||!runeMesh){enabled=false;return;}
        var shader=Shader.Find("Sprites/Default");
        if(!shader){Debug.LogWarning("[ThorShield] Rune overlay shader unavailable.");enabled=false;return;}
        runeColor=new Texture2D(1,1,TextureFormat.RGBA32,false);runeColor.name="ThorShield_MjolnirRuneCyan";
        runeColor.SetPixels32(new[]{new Color32(56,224,255,255)});
        runeColor.Apply(false,true);
        glow=new Material(shader)
        {name="ThorShield_PulsingBlueRunes",renderQueue=3001,mainTexture=runeColor};
        var go=new GameObject("ThorShield_RuneGlow");go.layer=gameObject.layer;go.transform.SetParent(transform,false);
        go.AddComponent<MeshFilter>().sharedMesh=runeMesh;
        overlay=go.AddComponent<MeshRenderer>();
        overlay.sharedMaterial=glow;overlay.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;overlay.receiveShadows=false;
        // Stays null without a Player ancestor; ReadHammerRunes then stops after the intensity
        // lookup.
        owner=GetComponentInParent<Player>();
    }
    /// <summary>
    /// True only for a boxed bool true; a missing member, null or a non-bool value gives false.
    /// </summary>
    private static bool Flag(object value,string name)
    {
        var v=RuneMemberReader.Read(value,name);
        return v is bool b && b;
    }
    /// <summary>
    /// Resets the hammer-derived values, then fills them from the plugin's static Active instance
    /// if that type is loaded. Intensity is matched for any shield, but charge, power and quality
    /// only for the local player's.
    /// </summary>
    private void ReadHammerRunes()
    {
        matchedIntensity=intensity.Value;charge=0;quality=1;powerActive=false;
        // On any exception, charge, quality and power reset; matchedIntensity keeps whatever was
        // already assigned.
        try
        {
            var type=RuneMemberReader.FindType("MyValheimMod.MjolnirPlugin");
            var instance=type==null?null:RuneMemberReader.Read(type,"Active");
            if(instance==null)return;
            if(RuneMemberReader.Read(instance,"Config") is ConfigFile matchedFile &&
               matchedFile.TryGetEntry(
                   new ConfigDefinition("Effects","RuneIntensity"),
                   out ConfigEntry<float> matchedEntry)) matchedIntensity=matchedEntry.Value;
            if(!owner||owner!=Player.m_localPlayer)return;
            // Read returns null for null input, so a missing Storm gives a null fraction rather
            // than an exception.
            var meter=RuneMemberReader.Read(RuneMemberReader.Read(instance,"Storm"),"Meter");
            var fraction=RuneMemberReader.Read(meter,"Fraction");
            if(fraction!=null)charge=Convert.ToSingle(fraction);
            // Any one of flight, active wings or a strike being cast counts as power.
            powerActive=Flag(instance,"Flight") ||
                        Flag(RuneMemberReader.Read(instance,"Wings"),"Active") ||
                        Flag(RuneMemberReader.Read(instance,"Strike"),"Casting");
            var weapon=owner.GetCurrentWeapon();
            var method=type.GetMethod("IsMjolnir",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static);
            if(weapon!=null&&method!=null&&(bool)method.Invoke(null,new object[]{weapon}))
                quality=weapon.m_quality;
        }
        catch{charge=0;quality=1;powerActive=false;}
    }

    private void LateUpdate()
    {
        if(!glow)return;
        // The reflection reads are throttled, while the pulse is still recomputed every frame from
        // the cached values.
        if(Time.time>=nextRead){ReadHammerRunes();nextRead=Time.time+.1f;}
        float v=ShieldRunePulseRules.Gain(Time.time,matchedIntensity,charge,quality,powerActive);
        // The gain is written equally to R, G and B and scales the cyan texture; alpha stays 1.
        glow.SetColor("_Color",new Color(v,v,v,1));
    }

    /// <summary>
    /// Destroys only this instance's material and texture; the shared mesh stays for other shields.
    /// </summary>
    private void OnDestroy() { if(glow) Destroy(glow); if(runeColor) Destroy(runeColor); }
}
public static class ShieldRunePulseRules
{
    /// <summary>
    /// Multiplies a squared sine pulse by clamped intensity (0.5 to 5), charge (up to +20%),
    /// quality (+12% per level, 1 to 4) and 1.2 while active. NaN or infinite time, intensity or
    /// charge become 0, 2 and 0.
    /// </summary>
    public static float Gain(float time,float intensity,float charge,int quality,bool active)
    {
        if(float.IsNaN(time) || float.IsInfinity(time)) time = 0f;
        if(float.IsNaN(intensity)||float.IsInfinity(intensity))intensity=2;
        if(float.IsNaN(charge)||float.IsInfinity(charge))charge=0;
        // pulse spans 0 to 1 with period 2π/4.5, about 1.4 s; squaring it keeps the glow dim
        // longer.
        float pulse = (float)(0.5 + 0.5 * Math.Sin(time * 4.5));
        // Example: peak pulse, intensity 5, charge 1, quality 4 and active gives 3*5*1.2*1.36*1.2
        // = 29.376. The floor is 0.12*0.5 = 0.06.
        return (.12f+2.88f*pulse*pulse)*Math.Max(.5f,Math.Min(5f,intensity))*
            (1+Math.Max(0f,Math.Min(1f,charge))*.2f)*
            (1+.12f*(Math.Max(1,Math.Min(4,quality))-1))*(active?1.2f:1f);
    }
}
internal static class RuneMemberReader
{
    /// <summary>
    /// Misses are cached as null, so an absent member is searched for only once per type.
    /// </summary>
    private static readonly Dictionary<Type,Dictionary<string,MemberInfo>> cache =
        new Dictionary<Type,Dictionary<string,MemberInfo>>();

    internal static object Read(object value,string name)
    {
        if(value==null)return null;
        // A Type argument reads that type's static members with a null instance. Any other object
        // reads members of its runtime type.
        Type type=value as Type??value.GetType();
        object instance=value is Type?null:value;
        Dictionary<string,MemberInfo> members;
        if(!cache.TryGetValue(type,out members))
        {
            members=new Dictionary<string,MemberInfo>();
            cache[type]=members;
        }
        MemberInfo member;
        if(!members.TryGetValue(name,out member))
        {
            // Climbs the base types with DeclaredOnly, so private members of base classes are
            // found; it stops at the first match.
            for(Type search=type;search!=null&&member==null;search=search.BaseType)
            {
                var property=search.GetProperty(name,
                    BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|
                    BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
                // A property needs a getter and no index parameters; otherwise a field at the same
                // level is tried.
                if(property!=null&&property.GetIndexParameters().Length==0&&property.GetGetMethod(true)!=null)
                    member=property;
                else member=search.GetField(name,
                    BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|
                    BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
            }
            members[name]=member;
        }
        var propertyValue=member as PropertyInfo;
        if(propertyValue!=null)return propertyValue.GetValue(instance,null);
        var fieldValue=member as FieldInfo;
        return fieldValue!=null?fieldValue.GetValue(instance):null;
    }

    /// <summary>
    /// Returns the first match in GetAssemblies order, or null.
    /// </summary>
    internal static Type FindType(string name)
    {
        foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var type=assembly.GetType(name,false);
            if(type!=null)return type;
        }
        return null;
    }
}
public sealed class ShieldMeshData
{
    public readonly float[] Vertices;public readonly int[] Indices;
    public int Count => Vertices.Length/8;
    private ShieldMeshData(float[] v,int[] i){Vertices=v;Indices=i;}
    /// <summary>
    /// Appends a mirrored copy: the duplicated vertices have floats 3 to 5 negated, and each new
    /// triangle is shifted by Count with its last two indices swapped. With Count 100, (0,1,2)
    /// gains (100,102,101).
    /// </summary>
    public ShieldMeshData WithBackFaces()
    {
        var v=new float[Vertices.Length*2];Array.Copy(Vertices,v,Vertices.Length);Array.Copy(Vertices,0,v,Vertices.Length,Vertices.Length);
        for(int i=Vertices.Length;i<v.Length;i+=8){v[i+3]=-v[i+3];v[i+4]=-v[i+4];v[i+5]=-v[i+5];}
        var idx=new int[Indices.Length*2];Array.Copy(Indices,idx,Indices.Length);
        for(int i=0;i<Indices.Length;i+=3)
        {
            idx[Indices.Length+i]=Indices[i]+Count;
            idx[Indices.Length+i+1]=Indices[i+2]+Count;
            idx[Indices.Length+i+2]=Indices[i+1]+Count;
        }
        return new ShieldMeshData(v,idx);
    }
    public static ShieldMeshData Read(byte[] bytes)
    {
        // The layout is an 8-byte ASCII tag, then int32 vertex and index counts, then 8 floats per
        // vertex and one int32 per index, little-endian. Any failed check throws
        // InvalidDataException.
        if(bytes==null || bytes.Length<16 || bytes.Length>4000000)
            throw new System.IO.InvalidDataException("Invalid shield mesh size");
        using(var ms=new System.IO.MemoryStream(bytes))
        using(var r=new System.IO.BinaryReader(ms))
        {
            string id=System.Text.Encoding.ASCII.GetString(r.ReadBytes(8));
            if(id!="YTSH1\0\0\0")
                throw new System.IO.InvalidDataException("Invalid shield mesh header");
            int vertexCount=r.ReadInt32(), indexCount=r.ReadInt32();
            // The length must match exactly and is computed in long so it cannot overflow.
            // Example: 3 vertices and 3 indices need 16+96+12 = 124 bytes.
            if(vertexCount<3 || vertexCount>50000 ||
               indexCount<3 || indexCount>150000 || indexCount%3!=0 ||
               bytes.Length != 16L+vertexCount*32L+indexCount*4L)
                throw new System.IO.InvalidDataException("Invalid shield mesh counts");
            var vertices=new float[vertexCount*8];
            for(int i=0;i<vertices.Length;i++)
            {
                float value=r.ReadSingle();
                if(float.IsNaN(value)||float.IsInfinity(value)||Math.Abs(value)>100f)
                    throw new System.IO.InvalidDataException("Invalid vertex");
                vertices[i]=value;
            }
            var indices=new int[indexCount];
            for(int i=0;i<indices.Length;i++)
            {
                indices[i]=r.ReadInt32();
                // Surface and Vertex rely on every index being in range.
                if(indices[i]<0 || indices[i]>=vertexCount)
                    throw new System.IO.InvalidDataException("Invalid mesh index");
            }
            return new ShieldMeshData(vertices,indices);
        }
    }
}

public static class ShieldBacking
{
    /// <summary>
    /// Builds a closed 32-segment elliptical disc: a front face at z -0.006, a back face at -0.065,
    /// and a side wall between them.
    /// </summary>
    public static Mesh Create(float radiusX,float radiusY)
    {
        const int seg=32;
        // Index 0 is the front centre, 1–32 the front ring, 33 the back centre, 34–65 the back
        // ring, and 66–129 front/back rim pairs. These literal offsets assume seg is 32.
        var v=new Vector3[seg*4+2];var n=new Vector3[v.Length];var uv=new Vector2[v.Length];var c=new Color32[v.Length];
        var t=new int[seg*12];
        v[0]=new Vector3(0,0,-.006f);n[0]=Vector3.forward;
        v[33]=new Vector3(0,0,-.065f);n[33]=Vector3.back;
        for(int i=0;i<seg;i++)
        {
            float angle=i*Mathf.PI*2/seg;float x=Mathf.Cos(angle),y=Mathf.Sin(angle);
            int front=1+i,back=34+i,rim=66+i*2;
            v[front]=new Vector3(x*radiusX,y*radiusY,-.006f);n[front]=Vector3.forward;
            v[back]=new Vector3(x*radiusX,y*radiusY,-.065f);n[back]=Vector3.back;
            v[rim]=v[front];v[rim+1]=v[back];
            // Dividing by the radii gives the ellipse's gradient, keeping the normals
            // perpendicular to a non-circular wall.
            n[rim]=n[rim+1]=new Vector3(x/radiusX,y/radiusY,0).normalized;
            int j=(i+1)%seg;int q=i*12;int nr=66+j*2;
            t[q]=0;t[q+1]=1+i;t[q+2]=1+j;
            // The back fan's reversed order makes it face opposite the front fan.
            t[q+3]=33;t[q+4]=34+j;t[q+5]=34+i;
            t[q+6]=rim;t[q+7]=rim+1;t[q+8]=nr;
            t[q+9]=nr;t[q+10]=rim+1;t[q+11]=nr+1;
        }
        // UVs map the bounding box onto 0–1, so the centre is (0.5, 0.5).
        for(int i=0;i<v.Length;i++){uv[i]=new Vector2(.5f+v[i].x/(radiusX*2),.5f+v[i].y/(radiusY*2));c[i]=new Color32(255,255,255,255);}
        var m=new Mesh{name="Tallaza_ThorShield_ClosedBacking"};
        m.vertices=v;m.normals=n;m.uv=uv;m.colors32=c;m.triangles=t;
        m.RecalculateBounds();m.UploadMeshData(true);
        return m;
    }
}
