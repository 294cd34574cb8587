/*
 * A stand-in for Windows Hello, compiled only where the Windows API cannot be had (see
 * src/WindowsHelloHelper.csproj). It gives the few Windows names that the helper calls and does
 * their work with .NET's own cryptography. It approves every request without a prompt, as there
 * is no device to ask. Each key name is an RSA 2048 key pair kept unprotected in a file under the
 * user's local application data (on Linux $XDG_DATA_HOME, else ~/.local/share), so that a key
 * made by one run opens in a later one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace System
{
    /// <summary>
    /// The stand-in's operations are plain tasks already, so AsTask hands them back as they are.
    /// </summary>
    public static class StandInAsyncExtensions
    {
        public static Task AsTask(this Task action) => action;

        public static Task<TResult> AsTask<TResult>(this Task<TResult> operation) => operation;
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        private sealed class ArrayBuffer : IBuffer
        {
            public byte[] Bytes;
        }

        public static IBuffer CreateFromByteArray(byte[] value)
        {
            return new ArrayBuffer { Bytes = (byte[])value.Clone() };
        }

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = (byte[])((ArrayBuffer)buffer).Bytes.Clone();
        }
    }
}

namespace Windows.Security.Credentials
{
    public enum KeyCredentialStatus
    {
        Success,
        NotFound,
    }

    public enum KeyCredentialCreationOption
    {
        ReplaceExisting,
    }

    public sealed class KeyCredentialRetrievalResult
    {
        internal KeyCredentialRetrievalResult(KeyCredentialStatus status, KeyCredential credential)
        {
            Status = status;
            Credential = credential;
        }

        public KeyCredentialStatus Status { get; }

        public KeyCredential Credential { get; }
    }

    public sealed class KeyCredentialOperationResult
    {
        internal KeyCredentialOperationResult(KeyCredentialStatus status, IBuffer result)
        {
            Status = status;
            Result = result;
        }

        public KeyCredentialStatus Status { get; }

        public IBuffer Result { get; }
    }

    public sealed class KeyCredential
    {
        private readonly byte[] privateKey;

        internal KeyCredential(byte[] privateKey)
        {
            this.privateKey = privateKey;
        }

        /// <summary>
        /// Signs with RSA PKCS#1 v1.5 over SHA-256, which gives the same bytes for the same key and
        /// data every time.
        /// </summary>
        public Task<KeyCredentialOperationResult> RequestSignAsync(IBuffer data)
        {
            return Task.Run(() =>
            {
                byte[] payload;
                CryptographicBuffer.CopyToByteArray(data, out payload);
                using (var rsa = RSA.Create())
                {
                    rsa.ImportPkcs8PrivateKey(privateKey, out _);
                    var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    return new KeyCredentialOperationResult(KeyCredentialStatus.Success,
                        CryptographicBuffer.CreateFromByteArray(signature));
                }
            });
        }
    }

    public static class KeyCredentialManager
    {
        private static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "windows-hello-stand-in");

        /// <summary>
        /// Hashes the key name, so that any name gives one plain file name inside the folder.
        /// </summary>
        private static string KeyPath(string name)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(name));
            return Path.Combine(Folder, Convert.ToHexString(hash) + ".key");
        }

        public static Task<bool> IsSupportedAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    var probe = Path.Combine(Folder, "probe");
                    File.WriteAllBytes(probe, Array.Empty<byte>());
                    File.Delete(probe);
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Makes a new key pair under the name, replacing any old one.
        /// </summary>
        public static Task<KeyCredentialRetrievalResult> RequestCreateAsync(string name, KeyCredentialCreationOption option)
        {
            return Task.Run(() =>
            {
                using (var rsa = RSA.Create(2048))
                {
                    var privateKey = rsa.ExportPkcs8PrivateKey();
                    Directory.CreateDirectory(Folder);
                    File.WriteAllBytes(KeyPath(name), privateKey);
                    return new KeyCredentialRetrievalResult(KeyCredentialStatus.Success, new KeyCredential(privateKey));
                }
            });
        }

        public static Task<KeyCredentialRetrievalResult> OpenAsync(string name)
        {
            return Task.Run(() =>
            {
                var path = KeyPath(name);
                if (!File.Exists(path))
                    return new KeyCredentialRetrievalResult(KeyCredentialStatus.NotFound, null);
                return new KeyCredentialRetrievalResult(KeyCredentialStatus.Success, new KeyCredential(File.ReadAllBytes(path)));
            });
        }

        public static Task DeleteAsync(string name)
        {
            return Task.Run(() => File.Delete(KeyPath(name)));
        }
    }
}
