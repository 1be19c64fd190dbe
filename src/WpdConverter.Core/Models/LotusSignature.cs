namespace WpdConverter.Core.Models;

/// <summary>
/// Reads the Lotus BOF record at the start of a file: opcode 0x0000, a length word, then the
/// version word that names the file format.
/// </summary>
internal static class LotusSignature
{
    private static readonly Dictionary<ushort, string> Versions = new()
    {
        [0x0404] = "WKS",
        [0x0406] = "WK1",
        [0x1000] = "WK3",
        [0x1002] = "WK4",
        [0x1003] = "123",
        [0x1005] = "123",
    };

    /// <summary>The format name, or null when the file is not a readable Lotus file.</summary>
    public static string? ReadVersion(string path)
    {
        var header = new byte[6];
        try
        {
            using var stream = File.OpenRead(path);
            if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
                return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        if (BitConverter.ToUInt16(header, 0) != 0x0000)
            return null;
        return Versions.GetValueOrDefault(BitConverter.ToUInt16(header, 4));
    }
}
