/*
 * A key-value store that keeps each key as one file named after the key, with a .json extension,
 * in a base folder. Values are written as indented JSON. Only the "profiles" key is encrypted for
 * the current Windows user with DPAPI and marked with a text prefix. Writes go to a uniquely named
 * temporary file that then replaces the target. A missing file loads as default(T).
 */
using EVSAREL.Core.Interfaces.Storage;
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EVSAREL.Infrastructure.Storage
{
    public class JsonStorageService : IStorageService
    {
        private readonly string _basePath;

        /// <summary>
        /// A null basePath falls back to a "EVSAREL" folder under the roaming application-data
        /// directory, which is created here so later writes never fail on a missing folder.
        /// </summary>
        public JsonStorageService(string basePath = null)
        {
            _basePath = basePath ?? Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                    "EVSAREL");

            // Creating a folder that already exists does nothing, so every instance can call this.
            Directory.CreateDirectory(_basePath);
        }

        public bool Exists(string key)
        {
            return File.Exists(GetPath(key));
        }

        public async Task SaveAsync<T>(string key, T data)
        {
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // Only this exact key is protected. CurrentUser scope means only the same Windows user
            // can decrypt the file.
            if (key == "profiles")
            {
                var protectedBytes = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json),
                    null,
                    DataProtectionScope.CurrentUser);
                
                // The prefix lets LoadAsync tell protected content from plain JSON in the same
                // file.
                json = "BUM-DPAPI-1:" + Convert.ToBase64String(protectedBytes);
            }

            var path = GetPath(key);
            // A unique temp name keeps concurrent saves from sharing a file. Moving it over the
            // target with overwrite means readers find the previous or the new content rather than
            // a partly written file.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(temporary, json);
            File.Move(temporary, path, true);
        }

        public async Task<T> LoadAsync<T>(string key)
        {
            var path = GetPath(key);
            // default(T) is null for reference types and for Guid?.
            if (!File.Exists(path))
                return default;

            var json = await File.ReadAllTextAsync(path);
            // Only a "profiles" file that starts with the marker is decrypted. Every other file is
            // parsed as plain JSON.
            bool wasProtected = key == "profiles" && json.StartsWith("BUM-DPAPI-1:", StringComparison.Ordinal);
            
            if (wasProtected)
            {
                var bytes = Convert.FromBase64String(json.Substring("BUM-DPAPI-1:".Length));
                json = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    bytes,
                    null,
                    DataProtectionScope.CurrentUser));
            }
            
            var result = JsonSerializer.Deserialize<T>(json);
            
            // LAZY MIGRATION: If it was plain JSON, re-save it as protected
            if (key == "profiles" && !wasProtected && result != null)
            {
                // The value is serialized again from T, so JSON members that T does not map are
                // dropped from the rewritten file.
                await SaveAsync(key, result);
            }

            return result;
        }

        /// <summary>
        /// The key is used as the file name exactly as given.
        /// </summary>
        private string GetPath(string key)
        {
            return Path.Combine(_basePath, key + ".json");
        }
    }
}
