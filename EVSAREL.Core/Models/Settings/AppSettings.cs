/*
 * Holds the persisted settings record and four static stores that keep the live preference values
 * in memory. AppSettings carries raw values and their defaults. Each store's Configure method or
 * setters take values in, reducing strings to a fixed set of ids or trimming category names.
 * CategoryPreferences, GeneralPreferences and ParentalPreferences guard their fields with a
 * private lock object. GeneralPreferences raises Changed after each write, outside its lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using EVSAREL.Core.Enums;

namespace EVSAREL.Core.Models.Settings;

/// <summary>
/// A plain settings record whose initializers give the defaults; Theme, Accent, SidebarAccent and
/// PlayerStartupMode start at their enum zero values Dark, Blue, Blue and AutoPlay.
/// </summary>
public sealed class AppSettings
{
  // Appearance
  public ThemeMode Theme { get; set; }
  public AccentColor Accent { get; set; }
  public AccentColor SidebarAccent { get; set; }
  public string HomeCardTheme { get; set; } = "signature";

  // Color themes
  public string ColorThemeId { get; set; } = "nova";

  // Backgrounds
  public string AppBackground { get; set; } = "default";
  public string BackgroundIntensity { get; set; } = "soft";

  // General
  public string LanguageCode { get; set; } = "en";
  public bool Use24Hour { get; set; } = true;

  // Playback
  public string AspectMode { get; set; } = "contain";
  public string StreamFormat { get; set; } = "default";
  public int PlayerVolume { get; set; } = 100;
  public bool PlayerMuted { get; set; }
  public bool AutoCheckUpdates { get; set; } = true;
  public bool AskExternalPlayer { get; set; } = true;

  // System
  public List<string> HiddenCategories { get; set; } = new();
  public List<string> LockedCategories { get; set; } = new();

  // Parental / PIN lock
  public bool ParentalEnabled { get; set; }
  /// <summary>
  /// Base64 strings in the form ParentalPreferences.SetPin produces; ParentalPreferences.Configure
  /// treats blank values as absent.
  /// </summary>
  public string? ParentalPinSalt { get; set; }
  public string? ParentalPinHash { get; set; }

  public bool ExternalPlayersEnabled { get; set; }
  public string? ExternalPlayerPath { get; set; }

  // Metadata
  public TmdbSettings Tmdb { get; set; } = new();

  // Guide and player (the settings overlay)
  public bool EpgAutoFromPanel { get; set; } = true;
  public bool EpgUseFromM3UHeader { get; set; } = true;
  public string EpgCustomUrl { get; set; } = "";
  public bool AutoPlay { get; set; }
  public int DefaultVolume { get; set; } = 80;
  public PlayerStartupMode PlayerStartupMode { get; set; }
}

/// <summary>
/// Keeps hidden and locked category names in two case-insensitive sets under one lock. SetHidden(x,
/// true) removes x from the locked set and SetLocked(x, true) removes it from the hidden set, so
/// the last of these calls wins; Configure takes both lists as given.
/// </summary>
public static class CategoryPreferences
{
  private static readonly object Gate = new();
  private static HashSet<string> _hidden = new(StringComparer.OrdinalIgnoreCase);
  private static HashSet<string> _locked = new(StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Returns an array copied under the lock, so callers can enumerate it while other threads change
  /// the set.
  /// </summary>
  public static IReadOnlyCollection<string> Hidden
  {
    get
    {
      lock (Gate) return _hidden.ToArray();
    }
  }

  public static IReadOnlyCollection<string> Locked
  {
    get
    {
      lock (Gate) return _locked.ToArray();
    }
  }

  public static void Configure(IEnumerable<string> hidden, IEnumerable<string> locked)
  {
    lock (Gate)
    {
      _hidden = Normalize(hidden);
      _locked = Normalize(locked);
    }
  }

  /// <summary>
  /// Trims the name first and the set ignores case, so " Sports " matches a stored "sports"; a
  /// blank name is never hidden.
  /// </summary>
  public static bool IsHidden(string category)
  {
    var key = Normalize(category);
    lock (Gate) return key.Length > 0 && _hidden.Contains(key);
  }

  public static bool IsLocked(string category)
  {
    var key = Normalize(category);
    lock (Gate) return key.Length > 0 && _locked.Contains(key);
  }

  /// <summary>
  /// Blank names are ignored; for example, SetHidden("Kids", true) on a locked Kids leaves it
  /// hidden only.
  /// </summary>
  public static void SetHidden(string category, bool hidden)
  {
    var key = Normalize(category);
    if (key.Length == 0) return;
    lock (Gate)
    {
      if (hidden)
      {
        _hidden.Add(key);
        _locked.Remove(key);
      }
      else _hidden.Remove(key);
    }
  }

  public static void SetLocked(string category, bool locked)
  {
    var key = Normalize(category);
    if (key.Length == 0) return;
    lock (Gate)
    {
      if (locked)
      {
        _locked.Add(key);
        _hidden.Remove(key);
      }
      else _locked.Remove(key);
    }
  }

  /// <summary>
  /// Clears only the hidden set; locked categories stay locked.
  /// </summary>
  public static void ShowAllHidden()
  {
    lock (Gate) _hidden.Clear();
  }

  /// <summary>
  /// A null list becomes empty, each name is trimmed and blanks are dropped, so [" News", "news",
  /// ""] yields one entry.
  /// </summary>
  private static HashSet<string> Normalize(IEnumerable<string>? values) =>
    new((values ?? Array.Empty<string>()).Select(Normalize).Where(x => x.Length > 0),
      StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Null-tolerant trim used both for single names and for list items.
  /// </summary>
  private static string Normalize(string value) => (value ?? "").Trim();
}

/// <summary>
/// Current appearance and locale choices, each stored only as one of a fixed set of ids; the
/// Normalize functions map unknown, null or blank input to the default.
/// </summary>
public static class GeneralPreferences
{
  private static readonly object Gate = new();
  private static string _homeCardTheme = "signature";
  private static string _colorThemeId = "nova";
  private static string _backgroundId = "default";
  private static string _backgroundIntensity = "soft";
  private static string _languageCode = "en";
  private static bool _use24Hour = true;

  /// <summary>
  /// Raised after Configure and every setter, even when the value is unchanged, and outside the
  /// lock, so handlers do not run while the lock is held.
  /// </summary>
  public static event Action? Changed;

  public static string HomeCardTheme { get { lock (Gate) return _homeCardTheme; } }
  public static string ColorThemeId { get { lock (Gate) return _colorThemeId; } }
  public static string BackgroundId { get { lock (Gate) return _backgroundId; } }
  public static string BackgroundIntensity { get { lock (Gate) return _backgroundIntensity; } }
  public static string LanguageCode { get { lock (Gate) return _languageCode; } }
  public static bool Use24Hour { get { lock (Gate) return _use24Hour; } }

  /// <summary>
  /// Writes all six values in one lock hold and raises Changed once, not once per value.
  /// </summary>
  public static void Configure(
    string homeCardTheme,
    string colorThemeId,
    string backgroundId,
    string backgroundIntensity,
    string languageCode,
    bool use24Hour)
  {
    lock (Gate)
    {
      _homeCardTheme = NormalizeHomeStyle(homeCardTheme);
      _colorThemeId = NormalizeColorTheme(colorThemeId);
      _backgroundId = NormalizeBackground(backgroundId);
      _backgroundIntensity = NormalizeIntensity(backgroundIntensity);
      _languageCode = NormalizeLanguage(languageCode);
      _use24Hour = use24Hour;
    }
    Changed?.Invoke();
  }

  public static void SetHomeCardTheme(string value)
  {
    lock (Gate) _homeCardTheme = NormalizeHomeStyle(value);
    Changed?.Invoke();
  }

  public static void SetColorThemeId(string value)
  {
    lock (Gate) _colorThemeId = NormalizeColorTheme(value);
    Changed?.Invoke();
  }

  public static void SetBackground(string value)
  {
    lock (Gate) _backgroundId = NormalizeBackground(value);
    Changed?.Invoke();
  }

  public static void SetBackgroundIntensity(string value)
  {
    lock (Gate) _backgroundIntensity = NormalizeIntensity(value);
    Changed?.Invoke();
  }

  public static void SetLanguage(string value)
  {
    lock (Gate) _languageCode = NormalizeLanguage(value);
    Changed?.Invoke();
  }

  public static void SetUse24Hour(bool value)
  {
    lock (Gate) _use24Hour = value;
    Changed?.Invoke();
  }

  /// <summary>
  /// Trims and lower-cases before matching, so " Cinematic " gives "cinematic" and "retro" gives
  /// "signature".
  /// </summary>
  public static string NormalizeHomeStyle(string? value) =>
    (value ?? "").Trim().ToLowerInvariant() switch
    {
      "cinematic" => "cinematic",
      "minimal" => "minimal",
      _ => "signature"
    };

  /// <summary>
  /// Same pattern: an unknown id such as "teal" falls back to "nova".
  /// </summary>
  public static string NormalizeColorTheme(string? value) =>
    (value ?? "").Trim().ToLowerInvariant() switch
    {
      "ocean" => "ocean",
      "emerald" => "emerald",
      "ruby" => "ruby",
      "amber" => "amber",
      "graphite" => "graphite",
      _ => "nova"
    };

  public static string NormalizeBackground(string? value) =>
    (value ?? "").Trim().ToLowerInvariant() switch
    {
      "mountain" => "mountain",
      "sea" => "sea",
      "sunset" => "sunset",
      "forest" => "forest",
      "city" => "city",
      "abstract" => "abstract",
      _ => "default"
    };

  public static string NormalizeIntensity(string? value) =>
    (value ?? "").Trim().ToLowerInvariant() switch
    {
      "off" => "off",
      "medium" => "medium",
      _ => "soft"
    };

  /// <summary>
  /// Only da, sr and en are kept; "EN-us" becomes "en" through the fallback, not by prefix
  /// matching.
  /// </summary>
  public static string NormalizeLanguage(string? value) =>
    (value ?? "").Trim().ToLowerInvariant() switch
    {
      "da" => "da",
      "sr" => "sr",
      _ => "en"
    };
}

/// <summary>
/// Holds the parental lock flag and the salted PIN hash as Base64 strings. The lock can only be on
/// while both salt and hash are present, and Configure, SetEnabled, SetPin and RemovePin each keep
/// that rule.
/// </summary>
public static class ParentalPreferences
{
  private static readonly object Gate = new();
  private static bool _enabled;
  private static string? _salt;
  private static string? _hash;

  public static bool Enabled { get { lock (Gate) return _enabled; } }
  public static bool HasPin { get { lock (Gate) return !string.IsNullOrWhiteSpace(_salt) && !string.IsNullOrWhiteSpace(_hash); } }
  public static string? Salt { get { lock (Gate) return _salt; } }
  public static string? Hash { get { lock (Gate) return _hash; } }

  public static void Configure(bool enabled, string? salt, string? hash)
  {
    lock (Gate)
    {
      _enabled = enabled;
      // Blank strings count as absent, and missing either value forces the lock off even when
      // enabled is true.
      _salt = string.IsNullOrWhiteSpace(salt) ? null : salt;
      _hash = string.IsNullOrWhiteSpace(hash) ? null : hash;
      if (_salt is null || _hash is null) _enabled = false;
    }
  }

  public static void SetEnabled(bool value)
  {
    // SetEnabled(true) with no stored PIN leaves the lock off.
    lock (Gate)
      _enabled = value && _salt is not null && _hash is not null;
  }

  /// <summary>
  /// Throws FormatException for a bad PIN before any state changes. Each call draws a new random
  /// 16-byte salt, so setting the same PIN twice stores different hashes, and setting a PIN also
  /// turns the lock on.
  /// </summary>
  public static void SetPin(string pin)
  {
    ValidatePin(pin);
    var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
    // The PIN is trimmed here and in Verify, so " 1234 " and "1234" derive the same hash.
    var hash = Derive(pin.Trim(), salt);
    lock (Gate)
    {
      _salt = Convert.ToBase64String(salt);
      _hash = Convert.ToBase64String(hash);
      _enabled = true;
    }
  }

  public static void RemovePin()
  {
    lock (Gate)
    {
      _enabled = false;
      _salt = null;
      _hash = null;
    }
  }

  /// <summary>
  /// Returns false for a blank PIN, no stored PIN, or stored values that are not valid Base64. Salt
  /// and hash are copied under the lock, and the slow derivation runs outside it.
  /// </summary>
  public static bool Verify(string? pin)
  {
    if (string.IsNullOrWhiteSpace(pin)) return false;
    string? saltStr, hashStr;
    lock (Gate)
    {
      saltStr = _salt;
      hashStr = _hash;
    }
    if (string.IsNullOrWhiteSpace(saltStr) || string.IsNullOrWhiteSpace(hashStr))
      return false;
    try
    {
      var salt = Convert.FromBase64String(saltStr);
      var expected = Convert.FromBase64String(hashStr);
      var got = Derive(pin.Trim(), salt);
      // Takes the same time wherever the bytes differ, and returns false when the lengths differ.
      return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(got, expected);
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Accepts 4 to 8 characters after trimming, all digits: "0123" passes, while "123" and "12a4"
  /// throw; char.IsDigit also accepts non-ASCII decimal digits.
  /// </summary>
  public static void ValidatePin(string? pin)
  {
    var value = (pin ?? "").Trim();
    if (value.Length < 4 || value.Length > 8)
      throw new FormatException("Enter a PIN with 4–8 digits.");
    foreach (var ch in value)
    {
      if (!char.IsDigit(ch))
        throw new FormatException("Enter a PIN with 4–8 digits.");
    }
  }

  /// <summary>
  /// PBKDF2 with SHA-256 and 120,000 iterations gives 32 bytes from the PIN's UTF-8 bytes; changing
  /// any of these stops stored hashes from verifying.
  /// </summary>
  private static byte[] Derive(string pin, byte[] salt) =>
    System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
      System.Text.Encoding.UTF8.GetBytes(pin),
      salt,
      iterations: 120_000,
      hashAlgorithm: System.Security.Cryptography.HashAlgorithmName.SHA256,
      outputLength: 32);
}

/// <summary>
/// Playback choices kept in static fields. The aspect and stream setters reduce input to known ids
/// and the path setter trims, while the two flags are stored as given.
/// </summary>
public static class PlaybackPreferences
{
  private static string _aspectMode = "contain";
  private static string _streamFormat = "default";
  private static bool _askExternalPlayer = true;
  private static string _externalPlayerPath = "";
  private static bool _externalPlayersEnabled = false;

  public static string AspectMode
  {
    get => _aspectMode;
    set => _aspectMode = NormalizeAspect(value);
  }

  public static string StreamFormat
  {
    get => _streamFormat;
    set => _streamFormat = NormalizeStream(value);
  }

  public static bool ExternalPlayersEnabled
  {
    get => _externalPlayersEnabled;
    set => _externalPlayersEnabled = value;
  }

  public static bool AskExternalPlayer
  {
    get => _askExternalPlayer;
    set => _askExternalPlayer = value;
  }

  public static string ExternalPlayerPath
  {
    get => _externalPlayerPath;
    set => _externalPlayerPath = (value ?? "").Trim();
  }

  /// <summary>
  /// "Cover" becomes "cover"; anything other than cover or stretch, null included, becomes
  /// "contain".
  /// </summary>
  public static string NormalizeAspect(string? value) =>
    (value ?? "").Trim().ToLowerInvariant() switch
    {
      "cover" => "cover",
      "stretch" => "stretch",
      _ => "contain"
    };

  /// <summary>
  /// Same rule for stream format: only mpegts and hls are kept, so "HLS " gives "hls" and anything
  /// else "default".
  /// </summary>
  public static string NormalizeStream(string? value) =>
    (value ?? "").Trim().ToLowerInvariant() switch
    {
      "mpegts" => "mpegts",
      "hls" => "hls",
      _ => "default"
    };
}
