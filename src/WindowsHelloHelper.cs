/*
 * Implements a command-line tool that stores a secret under a Windows key credential: the
 * credential signs a fixed payload and that signature is the key material. Main picks a command
 * from args[0], and each command writes one result to stdout, or one error code to stderr with
 * exit code 1. Enroll creates the credential and encrypts the secret read from stdin. Unlock asks
 * the same credential for the same signature again, then checks and decrypts the blob. Decryption
 * works only if signing the same payload gives the same bytes again.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using Buffer = System.Buffer;

internal static class WindowsHelloHelper
{
    private const int Iterations = 100_000;
    private const int SaltLength = 16;
    private const int IvLength = 16;
    private const int MacLength = 32;
    private const int MaxInputBytes = 16 * 1024;
    private const int MaxEncodedInputLength = 32768;
    private static readonly byte[] EnrollDomain = Encoding.UTF8.GetBytes("vaultro-desktop-biometric:v1:enroll");

    /// <summary>
    /// Writes the code without a newline, so the caller reads stderr as a bare token.
    /// </summary>
    private static int Fail(string code)
    {
        Console.Error.Write(code);
        return 1;
    }

    private static byte[] FromBuffer(IBuffer buffer)
    {
        byte[] value;
        CryptographicBuffer.CopyToByteArray(buffer, out value);
        return value;
    }

    /// <summary>
    /// Expects one base64 line holding 1 to 16384 decoded bytes. A malformed string throws
    /// FormatException from Convert, which Main reports as EX_FORMATEXCEPTION.
    /// </summary>
    private static byte[] ReadSecretFromStdin()
    {
        var encoded = Console.ReadLine();
        if (string.IsNullOrEmpty(encoded) || encoded.Length > MaxEncodedInputLength)
            throw new InvalidOperationException("BAD_INPUT");
        var value = Convert.FromBase64String(encoded);
        if (value.Length == 0 || value.Length > MaxInputBytes)
            throw new InvalidOperationException("BAD_INPUT");
        return value;
    }

    /// <summary>
    /// Blocks on the async call so the tool runs synchronously. Any status other than Success, such
    /// as a missing key name, throws.
    /// </summary>
    private static KeyCredential Open(string name)
    {
        var result = KeyCredentialManager.OpenAsync(name).AsTask().GetAwaiter().GetResult();
        if (result.Status != KeyCredentialStatus.Success)
            throw new InvalidOperationException("OPEN_FAILED");
        return result.Credential;
    }

    /// <summary>
    /// The signature returned here is not used as a signature. It is the secret input to DeriveKey.
    /// </summary>
    private static byte[] Sign(KeyCredential credential, byte[] payload)
    {
        var result = credential.RequestSignAsync(CryptographicBuffer.CreateFromByteArray(payload))
            .AsTask().GetAwaiter().GetResult();
        if (result.Status != KeyCredentialStatus.Success)
            throw new InvalidOperationException("SIGN_FAILED");
        return FromBuffer(result.Result);
    }

    /// <summary>
    /// Runs PBKDF2 with the default HMAC-SHA1 to give 64 bytes. Bytes 0 to 31 become the AES-256
    /// key and bytes 32 to 63 the HMAC-SHA256 key, so neither key is used for both jobs.
    /// </summary>
    private static byte[] DeriveKey(byte[] signature, byte[] salt)
    {
        using (var derive = new Rfc2898DeriveBytes(signature, salt, Iterations))
        {
            return derive.GetBytes(64);
        }
    }

    /// <summary>
    /// Produces salt(16) | iv(16) | ciphertext | mac(32), where the MAC covers everything before
    /// it. For example, a 10-byte secret pads to one 16-byte block, giving an 80-byte blob.
    /// </summary>
    private static byte[] Encrypt(byte[] password, byte[] key)
    {
        var salt = RandomBytes(SaltLength);
        var iv = RandomBytes(IvLength);
        var material = DeriveKey(key, salt);
        using (var aes = Aes.Create())
        {
            aes.Key = Copy(material, 0, MacLength);
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (var encryptor = aes.CreateEncryptor())
            {
                var ciphertext = encryptor.TransformFinalBlock(password, 0, password.Length);
                byte[] mac;
                using (var hmac = new HMACSHA256(Copy(material, MacLength, MacLength)))
                {
                    mac = hmac.ComputeHash(Concat(salt, iv, ciphertext));
                }
                return Concat(salt, iv, ciphertext, mac);
            }
        }
    }

    /// <summary>
    /// 80 bytes is the smallest blob Encrypt can produce, because PKCS7 always adds at least one
    /// block.
    /// </summary>
    private static byte[] Decrypt(byte[] blob, byte[] key)
    {
        if (blob.Length < SaltLength + IvLength + 16 + MacLength)
            throw new InvalidOperationException("BAD_BLOB");
        var salt = Copy(blob, 0, SaltLength);
        var iv = Copy(blob, SaltLength, IvLength);
        // Takes the ciphertext as everything between the 32-byte header and the trailing MAC.
        var ciphertextLength = blob.Length - SaltLength - IvLength - MacLength;
        var ciphertext = Copy(blob, SaltLength + IvLength, ciphertextLength);
        var expected = Copy(blob, blob.Length - MacLength, MacLength);
        var material = DeriveKey(key, salt);
        // The MAC is checked before any decryption, so a wrong key or an altered blob is rejected
        // here and never reaches the padding check.
        using (var hmac = new HMACSHA256(Copy(material, MacLength, MacLength)))
        {
            var actual = hmac.ComputeHash(Concat(salt, iv, ciphertext));
            if (!FixedTimeEquals(expected, actual))
                throw new InvalidOperationException("BAD_MAC");
        }
        using (var aes = Aes.Create())
        {
            aes.Key = Copy(material, 0, MacLength);
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (var decryptor = aes.CreateDecryptor())
            {
                return decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
            }
        }
    }

    /// <summary>
    /// ORs the XOR of every byte pair, so the loop always runs to the end whatever position differs
    /// first.
    /// </summary>
    private static bool FixedTimeEquals(byte[] left, byte[] right)
    {
        if (left.Length != right.Length) return false;
        var diff = 0;
        for (var i = 0; i < left.Length; ++i)
            diff |= left[i] ^ right[i];
        return diff == 0;
    }

    private static byte[] RandomBytes(int length)
    {
        var value = new byte[length];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(value);
        }
        return value;
    }

    /// <summary>
    /// Buffer.BlockCopy throws if offset plus length runs past the source.
    /// </summary>
    private static byte[] Copy(byte[] source, int offset, int length)
    {
        var value = new byte[length];
        Buffer.BlockCopy(source, offset, value, 0, length);
        return value;
    }

    /// <summary>
    /// Sums all lengths first so the result is allocated once, then copies the parts in argument
    /// order.
    /// </summary>
    private static byte[] Concat(params byte[][] parts)
    {
        var total = 0;
        foreach (var part in parts) total += part.Length;
        var value = new byte[total];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, value, offset, part.Length);
            offset += part.Length;
        }
        return value;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Exit code 0 means success. Every failure returns 1 through Fail.
            if (args.Length == 0) return Fail("BAD_ARGS");
            switch (args[0])
            {
                case "supported":
                    var supported = KeyCredentialManager.IsSupportedAsync().AsTask().GetAwaiter().GetResult();
                    Console.Write(supported ? "true" : "false");
                    return 0;
                case "enroll":
                    // Reads the secret before the prompt for the new credential, so bad input
                    // fails without creating a key.
                    if (args.Length < 2) return Fail("BAD_ARGS");
                    var keyName = args[1];
                    var plaintext = ReadSecretFromStdin();
                    // ReplaceExisting overwrites any key with this name. Blobs made with the old
                    // key then fail the MAC check in unlock.
                    var created = KeyCredentialManager
                        .RequestCreateAsync(keyName, KeyCredentialCreationOption.ReplaceExisting)
                        .AsTask().GetAwaiter().GetResult();
                    if (created.Status != KeyCredentialStatus.Success) return Fail("CREATE_FAILED");
                    // Always signs the same payload as unlock and verify, so all three get
                    // matching key material.
                    var signature = Sign(created.Credential, EnrollDomain);
                    var blob = Encrypt(plaintext, signature);
                    Console.Write(Convert.ToBase64String(blob));
                    return 0;
                case "unlock":
                    if (args.Length < 3) return Fail("BAD_ARGS");
                    var credential = Open(args[1]);
                    // The blob arrives as base64 in the arguments, not on stdin. The decrypted
                    // secret is written back as base64.
                    var encrypted = Convert.FromBase64String(args[2]);
                    signature = Sign(credential, EnrollDomain);
                    plaintext = Decrypt(encrypted, signature);
                    Console.Write(Convert.ToBase64String(plaintext));
                    return 0;
                case "verify":
                    if (args.Length < 2) return Fail("BAD_ARGS");
                    credential = Open(args[1]);
                    // A signing failure throws inside Sign, so the length check only catches an
                    // empty result.
                    signature = Sign(credential, EnrollDomain);
                    if (signature.Length == 0) return Fail("VERIFY_FAILED");
                    return 0;
                case "delete":
                    if (args.Length < 2) return Fail("BAD_ARGS");
                    // Deletes only if the key opens, and prints ok either way, so deleting a
                    // missing key also succeeds.
                    var open = KeyCredentialManager.OpenAsync(args[1]).AsTask().GetAwaiter().GetResult();
                    if (open.Status == KeyCredentialStatus.Success)
                    {
                        KeyCredentialManager.DeleteAsync(args[1]).AsTask().GetAwaiter().GetResult();
                    }
                    Console.Write("ok");
                    return 0;
                default:
                    return Fail("BAD_COMMAND");
            }
        }
        catch (Exception ex)
        {
            // Keeps only the letters and digits of the exception type name. For example,
            // InvalidOperationException becomes EX_INVALIDOPERATIONEXCEPTION, and the message text
            // such as BAD_MAC is never written.
            var name = ex.GetType().Name.ToUpperInvariant();
            var code = new string(name.Where(char.IsLetterOrDigit).ToArray());
            return Fail("EX_" + code);
        }
    }
}
