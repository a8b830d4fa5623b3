/*
 * Writes and reads the length-prefixed metadata record kept at the end of a part file, so that a
 * download can resume.
 */
using System;
using System.Buffers.Binary;

namespace Downloader;

//Resume metadata blob layout:
//[metaDataLen:8-byte LE][metaDataLen bytes]
internal static class ResumeMetadata
{
    private const int LengthSize = 8; //leading metaDataLen field

    //Packs trailer metadata: [metaDataLen:8][json].
    //Precondition: json is the *non-empty* DownloadMetadata JSON; the
    //parser rejects a zero length as corruption.
    internal static byte[] Pack(byte[] json)
    {
        var raw = new byte[LengthSize + json.Length];
        // A 5-byte json gives a 13-byte array whose first eight bytes hold 5 in little-endian
        // order.
        BinaryPrimitives.WriteInt64LittleEndian(raw, json.Length);
        json.CopyTo(raw, LengthSize);
        return raw;
    }

    //Given a trailing window (the tail of an existing part file),
    //returns (prefix, length-of-DownloadMetadata-json).
    //Prefix (8) and length must be consistent: a well-formed set is
    //[prefix:8][json:length<=remaining]; anything else is returned whole as
    //the json with a zero prefix.
    internal static (int Prefix, int Length) Unpack(ReadOnlySpan<byte> tail)
    {
        if (tail.Length > LengthSize)
        {
            var length = BinaryPrimitives.ReadInt64LittleEndian(tail);
            // A 20-byte tail whose prefix reads 12 yields (8, 12). A prefix of 13, zero or a
            // negative value fails this check, and the whole tail comes back with prefix 0. A tail
            // of eight bytes or fewer skips parsing.
            if (length > 0 && length <= tail.Length - LengthSize)
                return (LengthSize, (int)length);
        }
        return (0, tail.Length);
    }
}
