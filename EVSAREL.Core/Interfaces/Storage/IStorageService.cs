/*
 * Key-based saving and loading of any typed value, plus a check for a key.
 */
using System.Threading.Tasks;

namespace EVSAREL.Core.Interfaces.Storage;

public interface IStorageService
{
  Task SaveAsync<T>(string key, T data);
  Task<T?> LoadAsync<T>(string key);
  bool Exists(string key);
}
