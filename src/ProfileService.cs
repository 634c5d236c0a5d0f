/*
 * Keeps up to three game profiles, and which one is active, in profiles.json beside the launcher
 * executable. The file is loaded once in the constructor and the whole store is rewritten after
 * every change. Login and password are encrypted per Windows user with DPAPI and fixed extra
 * entropy, then stored as Base64. Callers get the live list and profile objects, so changes they
 * make directly are written only at the next Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrasaRio.Models;

namespace BrasaRio.Services
{
    public class ProfileService
    {
        /// <summary>
        /// Enforced only by AddProfile through CanAddProfile; a loaded file with more profiles is
        /// not trimmed.
        /// </summary>
        private const int MaxProfiles = 3;
        private readonly string _profilesPath;
        /// <summary>
        /// Protect and Unprotect must use the same bytes; changing them makes saved credentials
        /// decrypt to empty strings.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DPAPI_ENTROPY_PLACEHOLDER");
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        private ProfileStore _store;

        public ProfileService()
        {
            // Uses the app base directory when the process path is unknown.
            var launcherDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            _profilesPath = Path.Combine(launcherDir, "profiles.json");
            _store = Load();
        }

        public List<GameProfile> Profiles => _store.Profiles;

        public GameProfile? ActiveProfile
        {
            // An active id matching no profile falls back to the first profile; the result is null
            // only when the list is empty.
            get => _store.Profiles.FirstOrDefault(p => p.Id == _store.ActiveProfileId)
                   ?? _store.Profiles.FirstOrDefault();
            set
            {
                _store.ActiveProfileId = value?.Id;
                Save();
            }
        }

        public bool CanAddProfile => _store.Profiles.Count < MaxProfiles;

        public GameProfile AddProfile(string name)
        {
            if (!CanAddProfile)
                throw new InvalidOperationException($"Maximum {MaxProfiles} profiles allowed");

            var profile = new GameProfile { Name = name };
            _store.Profiles.Add(profile);

            // The first profile added to a store with no active id becomes active.
            if (_store.ActiveProfileId == null)
                _store.ActiveProfileId = profile.Id;

            Save();
            return profile;
        }

        public void RemoveProfile(GameProfile profile)
        {
            _store.Profiles.Remove(profile);

            // Removing the active profile makes the first remaining one active, or none if the
            // list is empty.
            if (_store.ActiveProfileId == profile.Id)
                _store.ActiveProfileId = _store.Profiles.FirstOrDefault()?.Id;

            Save();
        }

        public void RenameProfile(GameProfile profile, string newName)
        {
            profile.Name = newName;
            Save();
        }

        public void SetCredentials(GameProfile profile, string login, string password)
        {
            profile.EncryptedLogin = Protect(login);
            profile.EncryptedPassword = Protect(password);
            Save();
        }

        public (string Login, string Password) GetCredentials(GameProfile profile)
        {
            var login = Unprotect(profile.EncryptedLogin);
            var password = Unprotect(profile.EncryptedPassword);
            return (login, password);
        }

        public bool HasCredentials(GameProfile profile) =>
            !string.IsNullOrEmpty(profile.EncryptedLogin);

        public void Save()
        {
            var json = JsonSerializer.Serialize(_store, JsonOptions);
            // Write errors reach the caller, unlike in Load.
            File.WriteAllText(_profilesPath, json);
        }

        private ProfileStore Load()
        {
            try
            {
                if (File.Exists(_profilesPath))
                {
                    var json = File.ReadAllText(_profilesPath);
                    // A missing, unreadable or malformed file yields an empty store, which the
                    // next Save writes over the old file.
                    return JsonSerializer.Deserialize<ProfileStore>(json, JsonOptions) ?? new();
                }
            }
            catch { }

            return new ProfileStore();
        }

        private static string Protect(string plainText)
        {
            // Null or empty input is stored as an empty string, which HasCredentials reads as no
            // credentials.
            if (string.IsNullOrEmpty(plainText)) return "";
            var bytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plainText), Entropy,
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(bytes);
        }

        private static string Unprotect(string encryptedBase64)
        {
            if (string.IsNullOrEmpty(encryptedBase64)) return "";
            // Bad Base64, data encrypted for another Windows user, or any other decrypt failure
            // returns an empty string instead of throwing.
            try
            {
                var bytes = ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedBase64), Entropy,
                    DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return ""; }
        }
    }
}
