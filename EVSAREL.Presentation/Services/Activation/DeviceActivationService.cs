/*
 * Manages this device's activation. A random device identity and a cached server-signed
 * entitlement are both stored encrypted for the current Windows user, and the entitlement is
 * refreshed by registering with the activation server. CheckAsync runs one call at a time under
 * the semaphore and reports an interim state and then a final one through Set, which updates
 * Current and raises Changed. A cached entitlement counts only after it verifies against the
 * embedded public key and this device id. It is also the offline fallback when registration fails.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EVSAREL.Presentation.Services.Activation;

public sealed class DeviceActivationService
{
    public static DeviceActivationService Instance { get; } = new();
    /// <summary>
    /// When the 12-second timeout is hit, the call throws TaskCanceledException, which CheckAsync
    /// treats as a failed refresh.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    readonly string _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BumPlayer", "Activation");
    readonly SemaphoreSlim _mutex = new(1, 1);
    Identity? _identity;
    public DeviceEntitlement Current { get; private set; }
    public event Action? Changed;

    sealed record Identity(string DeviceId, string Secret);

    /// <summary>
    /// Exceptions from GetIdentity, such as an unreadable identity file, are not caught here and
    /// reach the caller, but the finally block still releases the semaphore.
    /// </summary>
    public async Task<DeviceEntitlement> CheckAsync()
    {
        await _mutex.WaitAsync();
        try
        {
            var identity = GetIdentity(); var key = ReadPublicKey();
            // Without the key nothing can be verified, so the server is not contacted at all.
            if (string.IsNullOrWhiteSpace(key)) return Set(new DeviceEntitlement(identity.DeviceId,"","CONFIGURATION_ERROR",null,null,null,false,"This build is missing the activation verification key."));
            DeviceEntitlement? cachedVerified = null;
            // A null result from Verify is handled the same as having no cache.
            try{var cached=ReadProtected("entitlement.bin");if(cached is not null)cachedVerified=EntitlementVerifier.Verify(cached,key,identity.DeviceId);}catch(Exception ex)when(ex is CryptographicException||ex is IOException||ex is InvalidDataException)
            {
                // A locally tampered license is deliberately ignored. Registration must re-download the server-signed copy.
                cachedVerified=null;
            }
            if(cachedVerified is not null)
                Set(cachedVerified with{Offline=false,Message="Refreshing activation…"});
            else
                Set(new DeviceEntitlement(identity.DeviceId,"","CHECKING",null,null,null,false,"Registering device…"));
            try
            {
                using var response=await Http.PostAsJsonAsync("https://activation.example/api/v1/devices/register",new{deviceId=identity.DeviceId,deviceSecret=identity.Secret,platform="WINDOWS",appVersion="1.11.9+27"});
                // A 422 answer skips the offline fallback but carries over the cached DeviceKey.
                if(response.StatusCode==HttpStatusCode.UnprocessableEntity) return Set(new(identity.DeviceId,cachedVerified?.DeviceKey??"","UNAVAILABLE",null,null,null,false,"The activation server does not yet accept Windows registration."));
                // The payload is saved only after it verifies. A null from Verify becomes
                // InvalidDataException and goes to the fallback below.
                response.EnsureSuccessStatusCode();var payload=await response.Content.ReadAsStringAsync();var verified=EntitlementVerifier.Verify(payload,key,identity.DeviceId)??throw new InvalidDataException("Invalid activation signature.");SaveProtected("entitlement.bin",payload);return Set(verified);
            }
            catch(Exception ex)when(ex is HttpRequestException||ex is TaskCanceledException||ex is InvalidDataException||ex is IOException)
            {
                // The cache is reused only while AllowsPlayback accepts the current UTC time.
                // Otherwise it keeps its fields but is marked UNAVAILABLE.
                if(cachedVerified is not null){var offline=cachedVerified with{Offline=true};if(offline.AllowsPlayback(DateTimeOffset.UtcNow))return Set(offline with{Message="Activation refresh failed. Using verified offline activation."});return Set(offline with{Status="UNAVAILABLE",Message="Activation could not be checked. Offline access has expired."});}
                return Set(new DeviceEntitlement(identity.DeviceId,"","UNAVAILABLE",null,null,null,false,"Activation could not be checked. Check your connection and try again."));
            }
        }finally{_mutex.Release();}
    }
    /// <summary>
    /// Changed runs synchronously on the caller's thread while the semaphore is held.
    /// </summary>
    DeviceEntitlement Set(DeviceEntitlement state){Current=state;Changed?.Invoke();return state;}
    Identity GetIdentity()
    {
        if(_identity is not null) return _identity;
        var saved=ReadProtected("identity.bin");
        if(saved is not null)
        {
            try
            {
                _identity=ParseSavedIdentity(saved);
                // Saving right after parsing rewrites the file in the DeviceId/Secret shape that
                // SaveIdentity produces, whatever shape was read.
                SaveIdentity(_identity);
                return _identity;
            }
            catch(JsonException ex)
            {
                throw new InvalidDataException("Device identity is invalid.",ex);
            }
        }
        _identity=CreateIdentity();SaveIdentity(_identity);return _identity;
    }

    static Identity ParseSavedIdentity(string saved)
    {
        using var document=JsonDocument.Parse(saved);var root=document.RootElement;string? deviceId=null,secret=null;
        if(root.ValueKind==JsonValueKind.Object)
        {
            if(root.TryGetProperty("DeviceId",out var currentId)&&currentId.ValueKind==JsonValueKind.String)deviceId=currentId.GetString();
            if(root.TryGetProperty("Secret",out var currentSecret)&&currentSecret.ValueKind==JsonValueKind.String)secret=currentSecret.GetString();
            // The fallback scans non-blank string values in property order. Because ??= fills only
            // values that are still null, a DeviceId or Secret that is present but blank is not
            // replaced and ends in the exception below.
            if(string.IsNullOrWhiteSpace(deviceId)||string.IsNullOrWhiteSpace(secret))
            {
                var strings=new List<string>();
                foreach(var property in root.EnumerateObject())
                    if(property.Value.ValueKind==JsonValueKind.String&&property.Value.GetString() is var value&&!string.IsNullOrWhiteSpace(value))
                        strings.Add(value);
                deviceId??=strings.FirstOrDefault(LooksLikeDeviceId);
                secret??=strings.FirstOrDefault(value=>!string.Equals(value,deviceId,StringComparison.Ordinal)&&LooksLikeDeviceSecret(value));
            }
        }
        if(string.IsNullOrWhiteSpace(deviceId)||string.IsNullOrWhiteSpace(secret)) throw new InvalidDataException("Device identity is invalid.");
        return new(deviceId,secret);
    }
    static bool LooksLikeDeviceId(string value)
    {
        if(!value.StartsWith("NV-",StringComparison.OrdinalIgnoreCase))return false;
        // For example, NV-1A2B-3C4D-5E6F splits into four parts, and the last three have four
        // characters each.
        var parts=value.Split('-');return parts.Length==4&&parts[1].Length==4&&parts[2].Length==4&&parts[3].Length==4;
    }
    static bool LooksLikeDeviceSecret(string value)=>value.Length>=40&&!value.Contains(' ');
    /// <summary>
    /// 6 random bytes give 12 uppercase hex digits, split 4/4/4. 32 bytes give 44 Base64 characters
    /// with one '=', which are trimmed to 43 and made URL-safe, so both values pass the two checks
    /// above.
    /// </summary>
    static Identity CreateIdentity(){var hex=Convert.ToHexString(RandomNumberGenerator.GetBytes(6));var secret=Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+','-').Replace('/','_');return new($"NV-{hex[..4]}-{hex[4..8]}-{hex[8..]}",secret);}
    void SaveIdentity(Identity identity){var payload=JsonSerializer.Serialize(new Dictionary<string,string>{["DeviceId"]=identity.DeviceId,["Secret"]=identity.Secret});SaveProtected("identity.bin",payload);}
    /// <summary>
    /// Returns null only when the file is absent. Data protected for another Windows user, or
    /// altered on disk, makes Unprotect throw CryptographicException.
    /// </summary>
    string? ReadProtected(string name){var path=Path.Combine(_directory,name);if(!File.Exists(path))return null;return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser));}
    /// <summary>
    /// Writing a temp file and then moving it means a failed write leaves the previous file in
    /// place.
    /// </summary>
    void SaveProtected(string name,string text){Directory.CreateDirectory(_directory);var path=Path.Combine(_directory,name);var temp=path+".tmp";File.WriteAllBytes(temp,ProtectedData.Protect(Encoding.UTF8.GetBytes(text),null,DataProtectionScope.CurrentUser));File.Move(temp,path,true);}
    static string? ReadPublicKey(){
        using var stream=typeof(DeviceActivationService).Assembly.GetManifestResourceStream("BumPlayer.ActivationPublicKey");
        if(stream is null)return null;using var reader=new StreamReader(stream);return reader.ReadToEnd().Trim();
    }
}
