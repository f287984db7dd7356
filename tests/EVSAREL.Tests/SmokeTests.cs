using EVSAREL.Infrastructure.Storage;
using Xunit;
namespace EVSAREL.Tests;
public class SmokeTests { [Fact] public async Task Dpapi() { var s = new JsonStorageService(Path.Combine(TestEnvironment.Root, "x")); await s.SaveAsync("profiles", new[]{"abc"}); Assert.Equal("abc", (await s.LoadAsync<string[]>("profiles"))![0]); } }
