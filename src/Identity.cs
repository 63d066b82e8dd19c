using System;
using System.IO;
using System.Security.Cryptography;

namespace UnityAC
{
    /// <summary>
    /// The secret key that identifies this player's client.
    /// </summary>
    internal static class Identity
    {
        /// <summary>
        /// Size of a newly made key. Loaded keys may be any length of 16 bytes or more.
        /// </summary>
        private const int KeyBytes = 32;

        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "UnityAC");
        public static readonly string KeyPath = Path.Combine(Folder, "identity.key");

        /// <summary>Created the first time the plugin runs, then reused forever.</summary>
        public static byte[] LoadOrCreate()
        {
            if (File.Exists(KeyPath))
            {
                // Content that is not base64 makes `FromBase64String` throw `FormatException` to
                // the caller.
                byte[] existing = Convert.FromBase64String(File.ReadAllText(KeyPath).Trim());
                if (existing.Length >= 16) return existing;

                // Not silently replaced: a new key would mean new names.
                throw new InvalidDataException("The Unity key at " + KeyPath + " is damaged. "
                    + "Restore it from a backup, or delete it to start over with new names.");
            }

            byte[] key = new byte[KeyBytes];
            // Uses a cryptographic generator, because the key identifies the player.
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(key);

            // On the first run the folder may not exist yet.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(KeyPath, Convert.ToBase64String(key));
            return key;
        }
    }
}
