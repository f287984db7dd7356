/*
 * Checks a remote JSON manifest for a newer Windows build and downloads its zip package.
 * CheckAsync returns null unless version_code is higher than VersionCode, and it throws for a
 * manifest whose link or hash fails validation. DownloadAsync stores the package under a temporary
 * name and keeps it only if its SHA-256 matches.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace EVSAREL.Presentation.Services;

public sealed record WindowsUpdate(string VersionName,int VersionCode,Uri DownloadUrl,string Sha256);

public static class WindowsUpdateService{
    /// <summary>
    /// This is the running build's code: a manifest code of 29 yields an update, while 28 or lower
    /// yields null.
    /// </summary>
    public const int VersionCode=28;
    static readonly HttpClient Http=new(){Timeout=TimeSpan.FromMinutes(5)};
    public static async Task<WindowsUpdate?>CheckAsync(){
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var response=await Http.GetAsync("https://downloads.example/downloads/bumplayer-windows.json",timeout.Token);response.EnsureSuccessStatusCode();
        using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));var root=document.RootElement;
        int code=root.GetProperty("version_code").GetInt32();if(code<=VersionCode)return null;
        var url=new Uri(root.GetProperty("download_url").GetString()!);var hash=root.GetProperty("sha256").GetString()!;
        // The link must use https on the expected host and end in .zip. The hash must be 64 hex
        // digits, the length of a SHA-256 digest.
        if(url.Scheme!="https"||url.Host!="downloads.example"||!url.AbsolutePath.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)||hash.Length!=64||!hash.All(Uri.IsHexDigit))throw new InvalidDataException("Invalid Windows update manifest.");
        return new(root.GetProperty("version_name").GetString()!,code,url,hash);
    }
    public static async Task<string>DownloadAsync(WindowsUpdate update){
        var directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BumPlayer","Updates");Directory.CreateDirectory(directory);
        var target=Path.Combine(directory,$"BumPlayer-Windows-{update.VersionCode}.zip");var temp=target+"."+Guid.NewGuid().ToString("N")+".part";
        // Headers are read under the client's five-minute timeout, and the body copy then gets its
        // own five-minute limit.
        try{using var response=await Http.GetAsync(update.DownloadUrl,HttpCompletionOption.ResponseHeadersRead);response.EnsureSuccessStatusCode();using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(5));
            await using(var source=await response.Content.ReadAsStreamAsync(timeout.Token))await using(var output=File.Create(temp))await source.CopyToAsync(output,timeout.Token);
            // Convert.ToHexString returns uppercase, so the comparison ignores case to accept a
            // lowercase manifest hash.
            await using(var check=File.OpenRead(temp)){var digest=Convert.ToHexString(await SHA256.HashDataAsync(check));if(!string.Equals(digest,update.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Update checksum mismatch.");}
            File.Move(temp,target,true);return target;
        }finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
