/*
 * Turns data-contract objects into JSON bytes and back with DataContractJsonSerializer. Files are
 * written through a temporary file in the same folder, so the target holds either the old content
 * or the whole new content.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

internal static class Json
{
    // 読めない JSON は SerializationException になる。
    public static T Read<T>(byte[] data)
    {
        using (MemoryStream stream = new MemoryStream(data))
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
    }

    public static byte[] Write<T>(T value)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
            return stream.ToArray();
        }
    }

    // AppSettings.Save と同じく、別の名前のファイルに書いてから置き換える。
    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The random suffix keeps two saves of one path from sharing a temp file, and the same
        // folder keeps File.Replace on one volume.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, Write(value));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally
        {
            // After a successful replace or move the temp file is gone, so this only removes what
            // a failed write left behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
