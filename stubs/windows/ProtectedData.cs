// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData from the NuGet package
// of that name), compiled into the launcher only when it is not built on Windows, where DPAPI
// does not exist. It encrypts with AES-GCM under a random key of the current user, kept in
// ~/.launcher_dpapi.key (readable by that user only) and made on first use. The entropy is
// bound in as associated data, so other entropy, another user's key or altered bytes throw
// CryptographicException. Both scopes use the current user's key.

using System.IO;

namespace System.Security.Cryptography
{
    internal enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine,
    }

    internal static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        /// <summary>Encrypts the data; the result is nonce, tag and ciphertext.</summary>
        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] tag = new byte[TagSize];
            byte[] cipher = new byte[userData.Length];
            using var aes = new AesGcm(UserKey(), TagSize);
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
            return [.. nonce, .. tag, .. cipher];
        }

        /// <summary>Decrypts what Protect gave, with the same entropy and user.</summary>
        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is too short to be protected data.");
            byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(UserKey(), TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                        encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
            return plain;
        }

        /// <summary>The current user's key, made on first use with access for that user only.</summary>
        private static byte[] UserKey()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                       ".launcher_dpapi.key");
            if (!File.Exists(path))
            {
                // Written under another name and moved, so a reader never sees half a key.
                string temp = path + "." + Guid.NewGuid().ToString("N");
                using (var stream = new FileStream(temp, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                }))
                {
                    stream.Write(RandomNumberGenerator.GetBytes(32));
                }
                try
                {
                    File.Move(temp, path);
                }
                catch (IOException)
                {
                    // Another process made the key first.
                    File.Delete(temp);
                }
            }
            return File.ReadAllBytes(path);
        }
    }
}
