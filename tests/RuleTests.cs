using System.IO;
using Tallaza.ThorLegwear;
using Xunit;

namespace Tallaza.Tests;

public class RuleTests
{
    /// <summary>
    /// A valid TSK1 file: three vertices on bone 0 with full weight, one triangle, one bindpose.
    /// </summary>
    static byte[] Skin()
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write("TSK1"u8.ToArray()); w.Write(3); w.Write(3); w.Write(1);
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 8; j++) w.Write(j == i ? 1f : 0f);
            for (int j = 0; j < 4; j++) w.Write(0);
            w.Write(1f); w.Write(0f); w.Write(0f); w.Write(0f);
        }
        w.Write(0); w.Write(1); w.Write(2);
        for (int j = 0; j < 16; j++) w.Write(j % 5 == 0 ? 1f : 0f);
        return stream.ToArray();
    }

    [Fact]
    public void SkinDataRefusesALengthThatDoesNotMatchItsCounts()
    {
        Assert.Equal(3, SkinData.Read(Skin()).Count);
        Assert.Throws<InvalidDataException>(() => SkinData.Read(Skin()[..^1]));
        Assert.Throws<InvalidDataException>(() => SkinData.Read([.. Skin(), 0]));
    }
}
