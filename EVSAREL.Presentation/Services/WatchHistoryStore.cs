/*
 * Keeps watch progress per playlist and URL in one JSON file encrypted for the current Windows
 * user. Each call reads the whole file, and changes write it back, all under a single lock. Write
 * keeps only the 500 most recently updated entries across all playlists.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
namespace EVSAREL.Presentation.Services;
public static class WatchHistoryStore
{
    static readonly string PathName=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BumPlayer","watch-history.bin");
    static readonly object Gate=new();
    static List<WatchEntry> Read()=>File.Exists(PathName)?JsonSerializer.Deserialize<List<WatchEntry>>(ProtectedData.Unprotect(File.ReadAllBytes(PathName),null,DataProtectionScope.CurrentUser))??[]:[];
    static void Write(List<WatchEntry> items){Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);var data=ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(items.OrderByDescending(x=>x.UpdatedAt).Take(500)),null,DataProtectionScope.CurrentUser);var temp=PathName+".tmp";File.WriteAllBytes(temp,data);File.Move(temp,PathName,true);}
    public static IReadOnlyList<WatchEntry> List(Guid playlist){lock(Gate)return Read().Where(x=>x.PlaylistId==playlist).OrderByDescending(x=>x.UpdatedAt).ToList();}
    /// <summary>
    /// The new entry is not stored; it is kept only once it is passed to Save.
    /// </summary>
    public static WatchEntry FindOrCreate(Guid playlist,string url,string title){lock(Gate)return Read().FirstOrDefault(x=>x.PlaylistId==playlist&&x.Url==url)??new(playlist,url,title,0,0,false,default);}
    /// <summary>
    /// Removing the matching entry before adding keeps one entry per playlist and URL. UpdatedAt is
    /// always replaced with the current time.
    /// </summary>
    public static void Save(WatchEntry item){lock(Gate){var items=Read();items.RemoveAll(x=>x.PlaylistId==item.PlaylistId&&x.Url==item.Url);items.Add(item with{UpdatedAt=DateTimeOffset.UtcNow});Write(items);}}
    public static void Remove(WatchEntry item){lock(Gate){var items=Read();items.RemoveAll(x=>x.PlaylistId==item.PlaylistId&&x.Url==item.Url);Write(items);}}
    public static void Clear(){lock(Gate)if(File.Exists(PathName))File.Delete(PathName);}
}
