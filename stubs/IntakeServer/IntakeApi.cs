// Stand-in for DALNOTIX's intake API, which can't be had here: not the real service.
// Serves each intake file in a folder (named by its upload code, holding the config in the wire
// names) sealed the way IntakeCode.Decrypt opens it, at GET /api/intake/{ConfigId}.
using System.Security.Cryptography;
using System.Text;
using AutoIntake.Crypto;

namespace AutoIntake.Stubs;

public static class IntakeApi
{
    static readonly byte[] Magic = "AIC1"u8.ToArray();

    public static WebApplication Start(string url, string folder)
    {
        var app = Server.Create(url);
        app.MapGet("/api/intake/{id}", (string id) =>
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
                if (IntakeCode.Normalize(Path.GetFileNameWithoutExtension(file)) is { } code && IntakeCode.ConfigId(code) == id)
                    return Results.Bytes(Seal(code, File.ReadAllBytes(file)), "application/octet-stream");
            return Results.NotFound();
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// <summary>magic, salt 16, nonce 12, AES-256-GCM ciphertext, tag 16; the key is PBKDF2 of the code.</summary>
    public static byte[] Seal(string code, byte[] plain)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.ASCII.GetBytes(code), salt, 600_000, HashAlgorithmName.SHA256, 32);
        var aad = Magic.Concat(Encoding.ASCII.GetBytes(IntakeCode.ConfigId(code))).ToArray();
        var sealedText = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, plain, sealedText, tag, aad);
        return [.. Magic, .. salt, .. nonce, .. sealedText, .. tag];
    }
}
