/*
 * Drives the catch-up view model against a loopback server that answers Xtream-style actions,
 * through a real profile store whose active profile points at that server. The view model loads
 * categories, channels and programme listings on its own, so the test polls until a listing
 * appears, checks names and selection, then changes category and waits for the listings to load
 * again.
 */
using System.Text;
using EVSAREL.Core.Models.Profiles;
using EVSAREL.Infrastructure.Services;
using EVSAREL.Infrastructure.Storage;
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.ViewModels.CatchUp;
using EVSAREL.Presentation.ViewModels.Player;
using Xunit;

namespace EVSAREL.Tests;

[Collection("libVLC")]
public class CatchUpTests
{
    /// <summary>
    /// Polls every 25 ms, up to 200 times (about 5 s), and then asserts, so a timeout fails with
    /// the condition still false.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public async Task Archive_lists_provider_names_as_sent_and_reloads_programmes_when_the_category_changes()
    {
        // The programme ended two hours ago and ran for one hour, so it is already finished.
        var ended = DateTimeOffset.Now.AddHours(-2).ToUnixTimeSeconds();
        // Listings send the title Base64-encoded and the assertion expects the decoded text, while
        // category and channel names are expected exactly as sent.
        var title = Convert.ToBase64String(Encoding.UTF8.GetBytes("Morning Show"));
        // Each reply is chosen by the action query parameter; unknown actions get an empty JSON
        // array.
        using var server = new LoopbackServer(hit => LoopbackServer.Text(hit.Query["action"] switch
        {
            // Plain names that are also valid Base64.
            "get_live_categories" => """[{"category_id":"1","category_name":"News"},{"category_id":"2","category_name":"Kids"}]""",
            "get_live_streams" => """[{"stream_id":"11","name":"Toon","category_id":"2","tv_archive":1,"tv_archive_duration":3},{"stream_id":"12","name":"World","category_id":"1","tv_archive":1}]""",
            "get_simple_data_table" => $$"""{"epg_listings":[{"start_timestamp":"{{ended - 3600}}","stop_timestamp":"{{ended}}","title":"{{title}}"}]}""",
            _ => "[]"
        }));

        var profiles = new ProfileService(new JsonStorageService(Path.Combine(TestEnvironment.Root, "catchup-" + Guid.NewGuid().ToString("N"))));
        var profile = await profiles.CreateProfileAsync("Catch Up");
        await profiles.SetPlaylistSourceAsync(profile.Id, ProfilePlaylistSource.CreateXtream(server.BaseUrl, "user", "pass"));
        await profiles.SetActiveProfileAsync(profile.Id);

        var vm = new CatchUpViewModel(new HttpClient(), profiles, new PlaylistContextService(), new PlayerOverlayViewModel(new PlayerService(), null!));
        await Until(() => vm.ProgramCount == 1);
        // The synthetic "All Catch Up" entry comes first, followed by the provider categories in
        // an order that differs from the one the server sent.
        Assert.Equal(["All Catch Up", "Kids", "News"], vm.Categories.Select(c => c.Name));
        Assert.Equal(["Toon", "World"], vm.Channels.Select(c => c.Name));
        Assert.Equal(("Toon", "Morning Show"), (vm.SelectedChannel?.Name, vm.Programs[0].Title));

        // The first channel of "Kids" is the one already selected.
        vm.SelectedCategory = vm.Categories[1];
        // Changing SelectedCategory starts a new load, so the test waits for the listing again.
        await Until(() => vm.ProgramCount == 1);
        // Toon declares tv_archive_duration 3 in the stream list, yet seven days are expected
        // here.
        Assert.Equal(("Toon", 7), (vm.SelectedChannel?.Name, vm.Days.Count));
    }
}
