/*
 * Checks the rules the Thor plugins apply to their data without starting the game. The skin and
 * shield mesh readers get byte arrays built in memory, with single fields overwritten to provoke
 * each refusal. The plugins' private LoadMesh and ResolveBones are reached by reflection, and the
 * helmet regen, pulse gain and shield backing helpers are called directly with boundary and
 * non-finite inputs. Every test builds fresh bytes, since With alters the array it is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Tallaza.ThorArmor;
using Tallaza.ThorCape;
using Tallaza.ThorHelmet;
using Tallaza.ThorLegwear;
using Tallaza.ThorShield;
using UnityEngine;
using Xunit;

namespace Tallaza.Tests;

public class RuleTests
{
    /// <summary>
    /// A valid TSK1 file: three vertices on bone 0 with full weight and normal (0,0,1), one
    /// triangle, and one bindpose whose row 0, column 3 is 7.
    /// </summary>
    static byte[] Skin(int count = 3)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        // The 16-byte header holds the magic, the vertex count, an index count of 3 and a bindpose
        // count of 1. Only the vertex count follows the argument, so Skin(40000) still holds one
        // triangle.
        w.Write("TSK1"u8.ToArray()); w.Write(count); w.Write(3); w.Write(1);
        for (int i = 0; i < count; i++)
        {
            // The array is float[], so i % 3 is written as a float. Each vertex takes 64 bytes:
            // position, normal and UV, then four bone indices and four weights. Vertex 0's bone
            // indices start at 48 and its weights at 64, and with three vertices the indices start
            // at 208 and the bindpose at 220.
            foreach (var f in new[] { i % 3, 1, 0, 0, 0, 1, .5f, i % 3 * .5f }) w.Write(f);
            for (int j = 0; j < 4; j++) w.Write(0);
            w.Write(1f); w.Write(0f); w.Write(0f); w.Write(0f);
        }
        w.Write(0); w.Write(1); w.Write(2);
        // Written row by row: index 3 is row 0, column 3, set to 7, and indices 0, 5, 10 and 15
        // form a diagonal of ones.
        for (int j = 0; j < 16; j++) w.Write(j == 3 ? 7f : j % 5 == 0 ? 1f : 0f);
        return stream.ToArray();
    }

    /// <summary>
    /// A valid YTSH1 file with the same three vertices and triangle.
    /// </summary>
    static byte[] ShieldMesh()
    {
        var skin = Skin();
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write("YTSH1\0\0\0"u8.ToArray()); w.Write(3); w.Write(3);
        // Takes the first 32 bytes of each 64-byte skin vertex, so each shield vertex is eight
        // floats and the indices start at 16 + 96 = 112.
        for (int i = 0; i < 3; i++) w.Write(skin, 16 + i * 64, 32);
        w.Write(skin, 208, 12);
        return stream.ToArray();
    }

    /// <summary>
    /// Overwrites four bytes in place and returns the same array. The value must be a boxed int or
    /// float, since unboxing any other type to float throws.
    /// </summary>
    static byte[] With(byte[] bytes, int offset, object value)
    {
        (value is int i ? BitConverter.GetBytes(i) : BitConverter.GetBytes((float)value)).CopyTo(bytes, offset);
        return bytes;
    }

    /// <summary>
    /// The chest's reader and the one the legwear and cape share.
    /// </summary>
    static readonly Func<byte[], object>[] SkinReaders = { ThorArmor.SkinData.Read, ThorLegwear.SkinData.Read };

    [Fact]
    public void SkinDataRefusesALengthThatDoesNotMatchItsCounts()
    {
        // Both readers must refuse one byte fewer or more, so the length has to match exactly what
        // the header counts imply.
        foreach (var read in SkinReaders)
        {
            Assert.NotNull(read(Skin()));
            Assert.Throws<InvalidDataException>(() => read(Skin()[..^1]));
            Assert.Throws<InvalidDataException>(() => read([.. Skin(), 0]));
        }
    }

    /// <summary>
    /// The offsets follow Skin's layout. 48 sets vertex 0's first bone to 1, though there is one
    /// bindpose. 64 changes its first weight, where .5 leaves the weights summing to .5. 208 points
    /// the first index at a fourth vertex. 16 makes position x NaN, and 220 puts 10001 into the
    /// bindpose. Messages are compared word for word.
    /// </summary>
    [Theory]
    [InlineData(48, 1, "Osso inválido.")]
    [InlineData(64, -1f, "Peso negativo.")]
    [InlineData(64, .5f, "Pesos sem normalização.")]
    [InlineData(208, 3, "Índice inválido.")]
    [InlineData(16, float.NaN, "Valor numérico inválido.")]
    [InlineData(220, 10001f, "Valor numérico inválido.")]
    public void SkinDataRefusesBadBonesWeightsIndicesAndValues(int offset, object value, string message)
    {
        foreach (var read in SkinReaders)
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => read(With(Skin(), offset, value))).Message);
    }

    [Fact]
    public void ShieldMeshDataReadsItsLayoutAndAddsReversedBackFacesOnFlippedCopies()
    {
        // WithBackFaces doubles three vertices to six, and the copy's triangle is offset by 3 with
        // its last two indices swapped, which reverses the winding.
        var data = ShieldMeshData.Read(ShieldMesh()).WithBackFaces();
        Assert.Equal(6, data.Count);
        Assert.Equal(new[] { 0, 1, 2, 3, 5, 4 }, data.Indices);
        // Vertices is flat, with eight floats per vertex. In the copy only floats 3 to 5 of each
        // vertex, the normal, are negated.
        Assert.Equal(data.Vertices.Take(24).Select((v, i) => i % 8 is >= 3 and <= 5 ? -v : v), data.Vertices.Skip(24));
        // Refusals: a zeroed magic, a missing last byte, an infinite position x at 16, and a first
        // index of 3 at 112.
        Assert.Throws<InvalidDataException>(() => ShieldMeshData.Read(With(ShieldMesh(), 0, 0)));
        Assert.Throws<InvalidDataException>(() => ShieldMeshData.Read(ShieldMesh()[..^1]));
        Assert.Throws<InvalidDataException>(() => ShieldMeshData.Read(With(ShieldMesh(), 16, float.PositiveInfinity)));
        Assert.Throws<InvalidDataException>(() => ShieldMeshData.Read(With(ShieldMesh(), 16 + 96, 3)));
    }

    /// <summary>
    /// Writes the skin file to a temporary path, loads it with the plugin's private LoadMesh and
    /// deletes the file.
    /// </summary>
    static Mesh LoadMesh(Type plugin, byte[] skin)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, skin);
        // The file is deleted in finally even when LoadMesh throws. Invoke then surfaces the throw
        // wrapped in TargetInvocationException.
        try { return (Mesh)plugin.GetMethod("LoadMesh", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [path]); }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData(typeof(ThorArmorPlugin))]
    [InlineData(typeof(ThorLegwearPlugin))]
    [InlineData(typeof(ThorCapePlugin))]
    public void LoadMeshAddsAReversedBackFaceOnFlippedCopies(Type plugin)
    {
        // Same back-face rule on a Unity mesh: positions and bone weights are copied unchanged and
        // normals negated.
        var mesh = LoadMesh(plugin, Skin());
        Assert.Equal(new[] { 0, 1, 2, 3, 5, 4 }, mesh.triangles);
        Assert.Equal(mesh.vertices[..3], mesh.vertices[3..]);
        Assert.Equal(mesh.normals[..3].Select(n => -n), mesh.normals[3..]);
        Assert.Equal(mesh.boneWeights[..3], mesh.boneWeights[3..]);
        // Matrix4x4 is indexed [row, column], so a 7 here shows the file's floats were taken row
        // by row. Taken column by column, it would sit at [3, 0].
        Assert.Equal(7f, mesh.bindposes[0][0, 3]);
    }

    [Theory]
    [InlineData(typeof(ThorLegwearPlugin))]
    [InlineData(typeof(ThorCapePlugin))]
    public void LoadMeshKeepsBothCopiesOfAMeshPastSixteenBitIndices(Type plugin)
    {
        // 40000 vertices doubled to 80000 exceed 65535, so this passes only if both copies survive
        // with indices past 16 bits.
        Assert.Equal(80000, LoadMesh(plugin, Skin(40000)).vertexCount);
    }

    [Theory]
    [InlineData(typeof(ThorArmorPlugin))]
    [InlineData(typeof(ThorLegwearPlugin))]
    [InlineData(typeof(ThorCapePlugin))]
    public void ResolveBonesFollowsTheNamesAndRefusesAMissingOne(Type plugin)
    {
        // Binds the private static ResolveBones as a delegate from bone names and candidate
        // transforms to one transform per name.
        var resolve = (Func<string[], Transform[], Transform[]>)plugin.GetMethod("ResolveBones", BindingFlags.NonPublic | BindingFlags.Static).CreateDelegate(typeof(Func<string[], Transform[], Transform[]>));
        Transform a = new GameObject("A").transform, b = new GameObject("B").transform, later = new GameObject("B").transform;
        // Of two transforms named B the later one wins, and the null entry does not stop the
        // match. The result follows the order of the names.
        Assert.Equal(new[] { later, a }, resolve(["B", "A"], [a, null, b, later]));
        Assert.Throws<InvalidOperationException>(() => resolve(["C"], [a]));
        Assert.Throws<InvalidOperationException>(() => resolve(["A"], null));
    }

    [Fact]
    public void HelmetRegenRulesOnlyRaiseAGainAndStopAtTheCap()
    {
        // Rising from 40 to 52 with 10 and 25 adds 2.5 (54.5). A fall to 30, a zero third input or
        // a NaN first input adds nothing. A NaN last input acts as 25. 500 adds only 20 (72),
        // while −5 adds nothing, and 99 plus 2.5 stops at 100.
        Assert.Equal(54.5f, HelmetRegenRules.Apply(40, 52, 10, 25));
        Assert.Equal(30f, HelmetRegenRules.Apply(40, 30, 10, 25));
        Assert.Equal(52f, HelmetRegenRules.Apply(40, 52, 0, 25));
        Assert.Equal(52f, HelmetRegenRules.Apply(float.NaN, 52, 10, 25));
        Assert.Equal(54.5f, HelmetRegenRules.Apply(40, 52, 10, float.NaN));
        Assert.Equal(72f, HelmetRegenRules.Apply(40, 52, 10, 500));
        Assert.Equal(52f, HelmetRegenRules.Apply(40, 52, 10, -5));
        Assert.Equal(100f, HelmetRegenRules.Apply(90, 99, 10, 25));
    }

    [Fact]
    public void PulseRulesClampTheirInputsAndFallBackOnNonFiniteOnes()
    {
        float peak = (float)(Math.PI / 9);
        foreach (var gain in new Func<float, float, float, int, bool, float>[] { HelmetPulseRules.Gain, ShieldRunePulseRules.Gain })
        {
            // Oversized inputs (50, 7, 9, true) must give exactly this product and undersized ones
            // (0, −1, −3) 3 × .5, so inputs are clamped before scaling. Helmet and shield rune
            // rules must agree on every case.
            Assert.Equal(3 * 5 * 1.2f * 1.36f * 1.2f, gain(peak, 50, 7, 9, true), 3);
            Assert.Equal(3 * .5f, gain(peak, 0, -1, -3, false), 4);
            // NaN second and third inputs must act as 2 and 0, and an infinite first input as 0.
            Assert.Equal(gain(peak, 2, 0, 1, false), gain(peak, float.NaN, float.NaN, 1, false));
            Assert.Equal(gain(0, 5, 0, 1, false), gain(float.PositiveInfinity, 5, 0, 1, false));
        }
    }

    [Fact]
    public void ShieldBackingIsAClosedPlateBehindTheShieldWithTheGivenRadii()
    {
        // Radii 2 and 1 give 130 vertices, centred on x = 0 and behind the shield from z = −.065
        // to −.006, a centre of −.0355 and a half-depth of .0295.
        var mesh = ShieldBacking.Create(2, 1);
        Assert.Equal(130, mesh.vertexCount);
        Assert.Equal(0, mesh.bounds.center.x, 4);
        Assert.Equal(-.0355f, mesh.bounds.center.z, 4);
        Assert.Equal((2f, 1f, .0295f), (MathF.Round(mesh.bounds.extents.x, 4), MathF.Round(mesh.bounds.extents.y, 4), MathF.Round(mesh.bounds.extents.z, 4)));
    }
}
