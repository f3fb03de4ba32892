/*
 * Parses a binary skinned-mesh buffer that starts with the "TSK1" tag and three counts. It then
 * reads per-vertex attributes, triangle indices and bindpose matrices. Any size, count, index,
 * weight or number outside its allowed range raises InvalidDataException before the data is
 * returned.
 */
using System.IO;
using System.Text;
namespace Tallaza.ThorLegwear{public sealed class SkinData{public int Count;public int BoneCount;public float[] Vertices,Weights,Bindposes;public int[] BoneIndices,Indices;public static SkinData Read(byte[] bytes){if(bytes==null||bytes.Length<16||bytes.Length>16000000)throw new InvalidDataException("Tamanho de malha inválido.");
using(var m=new MemoryStream(bytes))using(var r=new BinaryReader(m)){if(Encoding.ASCII.GetString(r.ReadBytes(4))!="TSK1")throw new InvalidDataException("Cabeçalho inválido.");
int n=r.ReadInt32(),t=r.ReadInt32(),b=r.ReadInt32();
// The length must match exactly: 16 header bytes, 64 bytes per vertex (16 four-byte values), 4 per
// index and 64 per bindpose. For example, n=3, t=3, b=1 needs 16+192+12+64=284 bytes.
if(n<3||n>60000||t<3||t>180000||t%3!=0||b<1||b>256||bytes.Length!=16+(long)n*64+(long)t*4+(long)b*64)throw new InvalidDataException("Contagens de malha inválidas.");
var d=new SkinData{Count=n,BoneCount=b,Vertices=new float[n*8],BoneIndices=new int[n*4],Weights=new float[n*4],Indices=new int[t],Bindposes=new float[b*16]};
for(int i=0;i<n;i++){for(int j=0;j<8;j++)d.Vertices[i*8+j]=Float(r,100F);for(int j=0;j<4;j++){int k=r.ReadInt32();if(k<0||k>=b)throw new InvalidDataException("Osso inválido.");d.BoneIndices[i*4+j]=k;
}float total=0;for(int j=0;j<4;j++){float w=Float(r,1F);if(w<0)throw new InvalidDataException("Peso negativo.");d.Weights[i*4+j]=w;total+=w;}
// The four weights must sum to 1 within 0.001.
if(System.Math.Abs(total-1F)>.001F)throw new InvalidDataException("Pesos sem normalização.");}
for(int i=0;i<t;i++){int k=r.ReadInt32();if(k<0||k>=n)throw new InvalidDataException("Índice inválido.");d.Indices[i]=k;}
for(int i=0;i<d.Bindposes.Length;i++)d.Bindposes[i]=Float(r,10000F);
return d;}}
/// <summary>
/// Rejects NaN, infinity and magnitudes above max. The limit is 100 for vertex attributes, 1 for
/// weights and 10000 for bindpose elements.
/// </summary>
static float Float(BinaryReader r,float max){float v=r.ReadSingle();if(float.IsNaN(v)||float.IsInfinity(v)||System.Math.Abs(v)>max)throw new InvalidDataException("Valor numérico inválido.");return v;}}}
