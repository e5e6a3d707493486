/*
 * Encode prefixes the data with the ASCII marker and a little-endian 32-bit byte count, then lays
 * that content row by row into the pixel area of a near-square 24-bit uncompressed BMP, leaving
 * row padding and unused pixels zero. Decode checks the headers, copies each row's pixel bytes
 * back without padding, checks the marker and that the count fits, and returns exactly that many
 * bytes. Both walk rows in file order, so the image's bottom-up orientation doesn't affect the
 * round trip.
 */
using System.Buffers.Binary;
using System.Text;

namespace SELVOTEC.Core.Services;

/// <summary>
/// Stores bytes in the pixels of a 24-bit BMP image and reads them back. The pixel data starts
/// with a marker and the byte count, so an image that carries no diff is recognised.
/// </summary>
public class BmpDiffCodec
{
    private const int FileHeaderSize = 14;
    private const int InfoHeaderSize = 40;
    private static readonly byte[] Marker = Encoding.ASCII.GetBytes("SELVDIFF");

    public byte[] Encode(byte[] data)
    {
        // A null input is stored as zero bytes, so Decode gives back an empty array rather than
        // null.
        data ??= Array.Empty<byte>();
        var content = new byte[Marker.Length + 4 + data.Length];
        Marker.CopyTo(content, 0);
        BinaryPrimitives.WriteInt32LittleEndian(content.AsSpan(Marker.Length), data.Length);
        data.CopyTo(content, Marker.Length + 4);

        // Three bytes a pixel in a square image; each row is padded to a multiple of four bytes.
        var pixelCount = (content.Length + 2) / 3;
        // Example: 20 data bytes make 32 content bytes, so 11 pixels, width 4, height 3, a row of
        // 12 bytes and 36 pixel bytes; the last 4 stay zero.
        var width = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(pixelCount)));
        var height = (pixelCount + width - 1) / width;
        var rowSize = (width * 3 + 3) / 4 * 4;
        var imageSize = rowSize * height;
        var bmp = new byte[FileHeaderSize + InfoHeaderSize + imageSize];

        bmp[0] = (byte)'B';
        bmp[1] = (byte)'M';
        // Header fields go at their fixed BMP offsets; compression at offset 30 stays zero,
        // meaning uncompressed, which Decode requires.
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), FileHeaderSize + InfoHeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(14), InfoHeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(18), width);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(22), height);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(26), 1);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(28), 24);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(34), imageSize);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(38), 2835);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(42), 2835);

        for (var row = 0; row < height; row++)
        {
            var start = row * width * 3;
            // The last row may be only partly filled; once the content runs out, the remaining
            // rows stay zero.
            var count = Math.Min(width * 3, content.Length - start);
            if (count <= 0)
            {
                break;
            }

            Array.Copy(content, start, bmp, FileHeaderSize + InfoHeaderSize + row * rowSize, count);
        }

        return bmp;
    }

    /// <summary>
    /// Throws InvalidDataException when the image is no 24-bit BMP written by Encode.
    /// </summary>
    public byte[] Decode(byte[] bmp)
    {
        // 54 bytes are the two headers together, the least a readable file can have.
        if (bmp == null || bmp.Length < FileHeaderSize + InfoHeaderSize || bmp[0] != 'B' || bmp[1] != 'M')
        {
            throw new InvalidDataException("位图不是有效的 BMP 文件。");
        }

        var pixelOffset = BinaryPrimitives.ReadInt32LittleEndian(bmp.AsSpan(10));
        var width = BinaryPrimitives.ReadInt32LittleEndian(bmp.AsSpan(18));
        var height = BinaryPrimitives.ReadInt32LittleEndian(bmp.AsSpan(22));
        var bitsPerPixel = BinaryPrimitives.ReadInt16LittleEndian(bmp.AsSpan(28));
        var compression = BinaryPrimitives.ReadInt32LittleEndian(bmp.AsSpan(30));
        // The row size is computed as long so that a huge width in a foreign file can't overflow
        // int.
        var rowSize = ((long)width * 3 + 3) / 4 * 4;
        if (bitsPerPixel != 24 || compression != 0 || width <= 0 || height <= 0 || pixelOffset < 0 ||
            pixelOffset + rowSize * height > bmp.Length)
        {
            throw new InvalidDataException("位图不是 24 位未压缩 BMP，无法读取差异数据。");
        }

        // This includes the zero fill after the content; the stored count picks the real bytes out
        // of it.
        var content = new byte[(long)width * 3 * height];
        for (var row = 0; row < height; row++)
        {
            Array.Copy(bmp, pixelOffset + row * rowSize, content, (long)row * width * 3, width * 3);
        }

        if (content.Length < Marker.Length + 4 || !content.AsSpan(0, Marker.Length).SequenceEqual(Marker))
        {
            throw new InvalidDataException("位图中未包含差异数据。");
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(content.AsSpan(Marker.Length));
        // The count must fit after the marker and count field, so a corrupt or negative value
        // can't read past the pixels.
        if (length < 0 || length > content.Length - Marker.Length - 4)
        {
            throw new InvalidDataException("位图中的差异数据长度无效。");
        }

        return content.AsSpan(Marker.Length + 4, length).ToArray();
    }
}
