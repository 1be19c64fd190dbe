/*
 * Builds small WK1 test files: `Write` emits a start record, one record per cell and an end
 * record, and each record goes through `Record`. `WriteSample` is a fixed three-row sheet used by
 * the other tests. Numbers come from `BitConverter`, so they use the machine's byte order.
 */
using System.Text;

namespace WpdConverter.Core.Tests.Helpers;

/// <summary>Writes tiny WK1 files: a BOF record, the given cells, then EOF.</summary>
public static class Wk1Writer
{
    public static void Write(string path, params (int Col, int Row, object Value)[] cells)
    {
        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream);
        // The start record carries a single two-byte value, so the file begins with opcode, length
        // 2, and then that value.
        Record(writer, 0x0000, BitConverter.GetBytes((ushort)0x0406));
        foreach (var (col, row, value) in cells)
        {
            // Each cell's data is the byte 0xFF, the two-byte column, the two-byte row, and then
            // the value.
            var data = new List<byte> { 0xFF };
            data.AddRange(BitConverter.GetBytes((ushort)col));
            data.AddRange(BitConverter.GetBytes((ushort)row));
            ushort opcode;
            switch (value)
            {
                case string text:
                    opcode = 0x000F;
                    // Text is written as ASCII with a leading apostrophe and a trailing zero byte,
                    // so "Rent" takes six bytes.
                    data.AddRange(Encoding.ASCII.GetBytes("'" + text));
                    data.Add(0);
                    break;
                // Only a `short` becomes a two-byte integer cell; any other value, such as an
                // `int` or 350.5, falls to the default case and is written as an eight-byte
                // double.
                case short integer:
                    opcode = 0x000D;
                    data.AddRange(BitConverter.GetBytes(integer));
                    break;
                default:
                    opcode = 0x000E;
                    data.AddRange(BitConverter.GetBytes(Convert.ToDouble(value)));
                    break;
            }
            Record(writer, opcode, data.ToArray());
        }
        // The end record has opcode 1 and no data, so it is written as the two-byte opcode and a
        // zero length.
        Record(writer, 0x0001, []);
    }

    /// <summary>A small sheet of a header row and two data rows.</summary>
    public static void WriteSample(string path) => Write(path,
        (0, 0, "Item"), (1, 0, "Amount"),
        (0, 1, "Rent"), (1, 1, (short)1200),
        (0, 2, "Food"), (1, 2, 350.5));

    /// <summary>
    /// Each record is its two-byte opcode, a two-byte data length and then the data bytes.
    /// </summary>
    private static void Record(BinaryWriter writer, ushort opcode, byte[] data)
    {
        writer.Write(opcode);
        writer.Write((ushort)data.Length);
        writer.Write(data);
    }
}
