/*
 * Checks that the resume trailer packs and unpacks, and that a malformed tail comes back whole.
 */
using System.Buffers.Binary;
using System.Text;
using Xunit;

namespace Downloader;

/// <summary>
/// The Pack output is placed after three payload bytes and unpacked from the tail past them. The
/// theory writes a declared Int64 length at the front of each tail.
/// </summary>
public sealed class ResumeMetadataTests
{
    [Fact]
    public void PackedTrailerUnpacksFromPartFileTail()
    {
        var json = Encoding.UTF8.GetBytes("{\"file\":\"a.bin\",\"bytes\":3}");
        var part = new byte[] { 1, 2, 3 }.Concat(ResumeMetadata.Pack(json)).ToArray();
        var tail = part.AsSpan(3);

        var (prefix, length) = ResumeMetadata.Unpack(tail);

        Assert.Equal((8, json.Length), (prefix, length));
        Assert.Equal(json, tail.Slice(prefix, length).ToArray());
    }

    [Theory]
    [InlineData(13, 20)]
    [InlineData(0, 20)]
    [InlineData(-1, 20)]
    [InlineData(1, 5)]
    public void MalformedTailComesBackWhole(long declared, int tailLength)
    {
        var tail = new byte[Math.Max(tailLength, 8)];
        BinaryPrimitives.WriteInt64LittleEndian(tail, declared);

        // Eight prefix bytes plus 13 declared is 21, which is over a 20-byte tail. A declared
        // length of zero or a negative one, and a 5-byte tail shorter than the prefix, all return
        // (0, tailLength).
        Assert.Equal((0, tailLength), ResumeMetadata.Unpack(tail.AsSpan(0, tailLength)));
    }
}
