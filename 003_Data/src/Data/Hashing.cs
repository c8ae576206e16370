using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace DorlaLix.Data;

public static class Hashing
{
    /// <summary>
    /// One serializer for everything that gets hashed: compact, nulls kept,
    /// default float formatting, and no locale — 7.894e-06 must hash the same
    /// on a French or Turkish machine. Enums must carry the StringEnumConverter
    /// attribute.
    /// </summary>
    public static string CanonicalJson(object value)
    {
        // The invariant writer plus fixed settings make the same object give the same bytes on
        // every machine.
        var sw = new StringWriter(CultureInfo.InvariantCulture);
        Canonical.Serialize(sw, value);
        return sw.ToString();
    }

    static readonly JsonSerializer Canonical = JsonSerializer.Create(new JsonSerializerSettings
    {
        Formatting = Formatting.None,
        NullValueHandling = NullValueHandling.Include,
    });

    /// <summary>
    /// Without this, ISO-like strings would come back as DateTime, and Clone would no longer
    /// re-serialize to the same text.
    /// </summary>
    static readonly JsonSerializer Reader = JsonSerializer.Create(new JsonSerializerSettings
    {
        // strings that look like dates stay strings
        DateParseHandling = DateParseHandling.None,
    });

    /// <summary>
    /// Deep copy through a round-trip of the canonical JSON.
    /// </summary>
    public static T Clone<T>(T value) => FromJson<T>(CanonicalJson(value));

    public static T FromJson<T>(string json)
    {
        using (var reader = new JsonTextReader(new StringReader(json)))
        {
            return Reader.Deserialize<T>(reader);
        }
    }

    public static string Short(object value)
    {
        using (var sha = SHA256.Create())
        {
            // Keeps the first 8 of the 32 SHA-256 bytes, which gives 16 lowercase hex characters.
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(CanonicalJson(value)));
            var sb = new StringBuilder(16);
            for (int i = 0; i < 8; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Short hash of the catalog's fish list.
    /// </summary>
    public static string FishDefHash(WfCatalog catalog) => Short(catalog.Fish);
}
