using System.IO.Compression;
using System.Text;

namespace MelraNo.Core.Ai;

/// <summary>Il testo grezzo di una mano compresso con Deflate (UTF-8), per la cache nel database.</summary>
public static class RawHandCompression
{
    public static byte[] Compress(string raw)
    {
        using var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal))
            deflate.Write(Encoding.UTF8.GetBytes(raw));
        return output.ToArray();
    }

    public static string Decompress(byte[] compressed)
    {
        using var deflate = new DeflateStream(new MemoryStream(compressed), CompressionMode.Decompress);
        using var reader = new StreamReader(deflate, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
