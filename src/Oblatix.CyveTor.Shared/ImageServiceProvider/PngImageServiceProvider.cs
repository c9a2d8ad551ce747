/*
 * Makes a PNG of one solid color. It builds the header chunk, compresses identical pixel rows into
 * the data chunk, and frames each chunk with its length and checksum, in the order the format
 * requires.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Oblatix.CyveTor.Shared.ImageServiceProvider;

/// <summary>
/// Draws images as PNG files written directly (8-bit RGB), so that no imaging library is needed on any platform.
/// </summary>
public class PngImageServiceProvider : IImageServiceProvider
{
    /// <summary>
    /// Lookup table for the CRC-32 that ends every PNG chunk, with one entry per byte value,
    /// computed once for all calls.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256)
        .Select(n => Enumerable.Range(0, 8).Aggregate((uint)n, (c, _) => (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1))
        .ToArray();

    public byte[] CreateRectangle(int width, int height, string color)
    {
        // The color must be hex for exactly three bytes, e.g. 4caf50; non-hex text throws
        // FormatException here, and any other byte count throws below.
        var rgb = Convert.FromHexString(color);
        if (rgb.Length != 3)
        {
            throw new FormatException($"'{color}' is not an RRGGBB color.");
        }

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // Bytes 8 and 9 hold the bit depth and color type; bytes 10 to 12 stay 0 for the standard
        // compression, filtering and no interlacing.
        header[8] = 8;
        header[9] = 2;

        // Each row starts with filter byte 0 (none), then three bytes per pixel: width 2 gives 7
        // bytes, 0 R G B R G B.
        var row = new byte[1 + width * 3];
        for (var x = 0; x < width; x++)
        {
            rgb.CopyTo(row, 1 + x * 3);
        }
        using var pixels = new MemoryStream();
        // leaveOpen keeps pixels usable, and the block must close before pixels.ToArray so that
        // disposing flushes the last compressed bytes.
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
        {
            for (var y = 0; y < height; y++)
            {
                zlib.Write(row);
            }
        }

        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", pixels.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        var typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var buffer = new byte[4];
        // The length counts only the data, not the four type bytes.
        BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
        png.Write(buffer);
        png.Write(typeAndData);
        BinaryPrimitives.WriteUInt32BigEndian(buffer, ~typeAndData.Aggregate(0xFFFFFFFFu, (c, b) => CrcTable[(c ^ b) & 0xFF] ^ (c >> 8)));
        png.Write(buffer);
    }
}
