/*
 * Reads and writes indented JSON files. WriteAtomic serialises to an adjacent ".tmp" file, flushes
 * it to disk, and only then replaces or moves it over the target, so the target is not written in
 * place.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace DorlaLix.Data;

public static class JsonFile
{
    /// <summary>
    /// Unlike the hashing serializer, nulls are omitted and unknown members ignored, so this output
    /// is not the canonical form used for hashes.
    /// </summary>
    public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        Formatting = Formatting.Indented,
        NullValueHandling = NullValueHandling.Ignore,
        MissingMemberHandling = MissingMemberHandling.Ignore,
        FloatFormatHandling = FloatFormatHandling.DefaultValue,
    };

    static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);

    public static T Read<T>(string path)
    {
        // The whole file is read as UTF-8 text; a missing file throws from File.ReadAllText.
        using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(path, Encoding.UTF8))))
        {
            return Serializer.Deserialize<T>(reader);
        }
    }

    public static string ToJson<T>(T value)
    {
        var sw = new StringWriter(CultureInfo.InvariantCulture);
        Serializer.Serialize(sw, value);
        return sw.ToString();
    }

    /// <summary>Adjacent temp file, so the replacement stays in the same directory.</summary>
    public static string TempPath(string path) => path + ".tmp";

    public static void WriteAtomic<T>(string path, T value)
    {
        // GetFullPath first, so a bare file name resolves to the current directory instead of an
        // empty directory name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));

        string tmp = TempPath(path);
        WriteDurable(tmp, Encoding.UTF8.GetBytes(ToJson(value)));

        // File.Replace needs an existing destination, so the first write uses File.Move instead.
        if (File.Exists(path))
        {
            // no backup copy of the replaced file
            File.Replace(tmp, path, destinationBackupFileName: null, ignoreMetadataErrors: true);
        }
        else
        {
            File.Move(tmp, path);
        }
    }

    public static void WriteDurable(string path, byte[] bytes)
    {
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(bytes, 0, bytes.Length);
            // Flush(true) asks the OS to push buffers to disk before the swap.
            fs.Flush(flushToDisk: true);
        }
    }
}
