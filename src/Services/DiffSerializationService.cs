using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELVOTEC.Core.Models;

namespace SELVOTEC.Core.Services;

/// <summary>
/// Writes a diff as JSON (.diff) and the same content as a BMP image (.bmp), and reads either
/// back. An encrypted diff keeps its app, algorithm, document and rule-file metadata readable and
/// stores the payload encrypted with AES.
/// </summary>
public class DiffSerializationService
{
    private const string PayloadProperty = "Payload";
    private const string EncryptedPayloadProperty = "EncryptedPayload";
    private readonly BmpDiffCodec _bmpDiffCodec;

    public DiffSerializationService(BmpDiffCodec bmpDiffCodec)
    {
        _bmpDiffCodec = bmpDiffCodec ?? throw new ArgumentNullException(nameof(bmpDiffCodec));
    }

    /// <summary>
    /// The library's assembly version; Restore accepts only diffs written by the same version.
    /// </summary>
    public string AppVersion => typeof(DiffSerializationService).Assembly.GetName().Version?.ToString() ?? "1.0.0.0";

    public DiffDocument CreateBaseDocument()
    {
        return new DiffDocument
        {
            App = new DiffAppInfo { Name = "SELVOTEC", Version = AppVersion },
            Algorithm = new DiffAlgorithmInfo { DiffVersion = "1.0", BmpCodecVersion = "1.0" }
        };
    }

    /// <summary>
    /// The bitmap sits beside the diff, with the same base name.
    /// </summary>
    public string GetBmpPath(string diffPath)
    {
        return Path.ChangeExtension(diffPath, ".bmp");
    }

    public void Write(DiffDocument diff, string diffPath, bool encrypt)
    {
        var json = JObject.FromObject(diff);
        if (encrypt)
        {
            var payload = json[PayloadProperty]?.ToString(Formatting.None) ?? "null";
            json.Remove(PayloadProperty);
            json[EncryptedPayloadProperty] = Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(payload)));
        }

        var bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.Indented));
        File.WriteAllBytes(diffPath, bytes);
        File.WriteAllBytes(GetBmpPath(diffPath), _bmpDiffCodec.Encode(bytes));
    }

    /// <summary>
    /// Reads a .diff or .bmp file and decrypts an encrypted payload.
    /// </summary>
    public LoadedDiffDocument Load(string path)
    {
        var json = ReadJson(path);
        var encrypted = json[EncryptedPayloadProperty];
        if (encrypted != null)
        {
            var payload = Decrypt(Convert.FromBase64String(encrypted.Value<string>() ?? string.Empty));
            json[PayloadProperty] = JToken.Parse(Encoding.UTF8.GetString(payload));
            json.Remove(EncryptedPayloadProperty);
        }

        return new LoadedDiffDocument { Document = json.ToObject<DiffDocument>() };
    }

    /// <summary>
    /// Reads a diff's metadata without its payload, so an encrypted diff needs no decryption.
    /// </summary>
    public DiffDocument ReadMetadata(string path)
    {
        var json = ReadJson(path);
        json.Remove(PayloadProperty);
        json.Remove(EncryptedPayloadProperty);
        return json.ToObject<DiffDocument>();
    }

    private JObject ReadJson(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (string.Equals(Path.GetExtension(path), ".bmp", StringComparison.OrdinalIgnoreCase))
        {
            bytes = _bmpDiffCodec.Decode(bytes);
        }

        try
        {
            return JObject.Parse(Encoding.UTF8.GetString(bytes));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("差异文件格式无效：" + path, ex);
        }
    }

    private static byte[] Encrypt(byte[] plain)
    {
        using var aes = Aes.Create();
        aes.Key = DeriveKey();
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(plain, aes.IV);
        return aes.IV.Concat(cipher).ToArray();
    }

    private static byte[] Decrypt(byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = DeriveKey();
        try
        {
            return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
        }
        catch (Exception ex) when (ex is CryptographicException || ex is ArgumentException)
        {
            throw new InvalidDataException("差异文件加密内容无法解密。", ex);
        }
    }

    /// <summary>
    /// No request carries a password, so the key is derived here from the application's name.
    /// </summary>
    private static byte[] DeriveKey()
    {
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes("SELVOTEC"),
            Encoding.UTF8.GetBytes("SELVOTEC.Core.DiffPayload"),
            10000,
            HashAlgorithmName.SHA256,
            32);
    }
}
