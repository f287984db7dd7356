/*
 * Builds a program guide from the current playlist. Live items that have a URL become Channels,
 * and selecting a channel loads its EPG programs into Programs. The channel list is rebuilt once
 * on construction and again through the dispatcher on each PlaylistChanged, and the previous
 * selection is kept by URL where possible. LoadProgramsAsync first initializes the EPG service if
 * it is not ready, then resolves the channel's EPG id and fetches programs from two hours back to
 * a day ahead. Each new load cancels the one before it, so only the latest selection writes to
 * Programs, IsLoading and Status.
 */
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Epg;
using EVSAREL.Presentation.ViewModels.Base;
using EVSAREL.Presentation.Playlists;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace EVSAREL.Presentation.ViewModels.Guide
{
    public sealed class GuideViewModel : ViewModelBase
    {
        private readonly IPlaylistContextService _playlistContext;
        private readonly IEpgService _epg;
        /// <summary>
        /// Belongs to the most recent LoadProgramsAsync call. Each new call cancels and replaces
        /// it.
        /// </summary>
        private CancellationTokenSource _loadCts;

        public ObservableCollection<GuideChannelItem> Channels { get; } = new ObservableCollection<GuideChannelItem>();
        public ObservableCollection<GuideProgramItem> Programs { get; } = new ObservableCollection<GuideProgramItem>();

        private GuideChannelItem _selectedChannel;

        public GuideChannelItem SelectedChannel
        {
            get => _selectedChannel;
            set
            {
                // The check uses reference equality, so a rebuilt item with the same URL still
                // counts as a new selection and reloads its programs.
                if (ReferenceEquals(_selectedChannel, value)) return;
                _selectedChannel = value;
                OnPropertyChanged();
                // The load is started without awaiting it. Clearing the selection empties Programs
                // immediately instead.
                if (_selectedChannel is not null)
                    _ = LoadProgramsAsync(_selectedChannel);
                else
                    Programs.Clear();
            }
        }

        private bool _isLoading;

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                OnPropertyChanged();
            }
        }

        private string _status = "";

        public string Status
        {
            get => _status;
            private set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged();
            }
        }

        public int ChannelCount => Channels.Count;

        public ICommand RefreshCommand { get; }

        public GuideViewModel(IPlaylistContextService playlistContext, IEpgService epg)
        {
            _playlistContext = playlistContext;
            _epg = epg;

            // Refresh reloads the selected channel with force set. Force only changes the status
            // text shown while loading.
            RefreshCommand = new RelayCommand(() =>
            {
                var selected = SelectedChannel;
                if (selected is not null) _ = LoadProgramsAsync(selected, force: true);
            });

            RefreshChannels();
            _playlistContext.PlaylistChanged += (_, _) =>
            {
                // The rebuild is posted to the application dispatcher because it changes
                // collections bound to the view, whichever thread raises the event.
                Application.Current.Dispatcher.BeginInvoke(new Action(RefreshChannels));
            };
        }

        private void RefreshChannels()
        {
            // Captured before the lists are cleared, because the rebuilt items are new instances
            // and only the URL can identify the old selection.
            var previousUrl = SelectedChannel?.Url;

            Channels.Clear();
            Programs.Clear();

            foreach (var item in _playlistContext.Items
                .Where(item => PlaylistCategorization.ClassifyItem(item) == PlaylistKind.Live)
                .Where(item => !string.IsNullOrWhiteSpace(item.Url))
                .ToList())
            {
                Channels.Add(new GuideChannelItem
                {
                    Name = string.IsNullOrWhiteSpace(item.Name) ? "(no name)" : item.Name.Trim(),
                    Url = item.Url?.Trim() ?? "",
                    LogoUrl = string.IsNullOrWhiteSpace(item.LogoUrl) ? null : item.LogoUrl.Trim(),
                    TvgId = item.TvgId
                });
            }

            OnPropertyChanged(nameof(ChannelCount));
            // A case-insensitive URL match keeps the selection across rebuilds. Otherwise the
            // first channel is chosen, or null when there are none. Assigning a new instance
            // through the setter starts a program load.
            SelectedChannel = Channels.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(previousUrl) && string.Equals(x.Url, previousUrl, StringComparison.OrdinalIgnoreCase))
                ?? Channels.FirstOrDefault();
            Status = Channels.Count == 0 ? "No live channels available." : $"{Channels.Count} channels";
        }

        private async Task LoadProgramsAsync(GuideChannelItem channel, bool force = false)
        {
            // Cancelling the previous token makes that load stop before it writes to Programs or
            // clears IsLoading.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = new CancellationTokenSource();
            var ct = _loadCts.Token;

            Programs.Clear();

            if (!_epg.IsReady)
            {
                var epgUrl = _playlistContext.EpgUrl;
                if (string.IsNullOrWhiteSpace(epgUrl))
                {
                    IsLoading = false;
                    Status = "No EPG source is configured for this playlist.";
                    return;
                }

                IsLoading = true;
                Status = "Loading EPG...";
                try
                {
                    // Awaiting with ConfigureAwait(true) resumes on the captured context, so the
                    // later changes to bound properties and Programs happen there.
                    await _epg.InitializeAsync(epgUrl.Trim(), ct).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled initialization means a newer load has taken over, so Status and
                    // IsLoading are left for that load.
                    return;
                }
                catch
                {
                    if (!ct.IsCancellationRequested) Status = "EPG could not be loaded.";
                    IsLoading = false;
                    return;
                }

                if (ct.IsCancellationRequested) return;
                if (!_epg.IsReady)
                {
                    IsLoading = false;
                    Status = "EPG is unavailable.";
                    return;
                }
            }

            string channelId;
            try
            {
                // A throwing resolver is treated the same as finding no mapping.
                channelId = _epg.ResolveChannelId(channel.TvgId, channel.Name);
            }
            catch
            {
                channelId = null;
            }

            if (string.IsNullOrWhiteSpace(channelId))
            {
                IsLoading = false;
                Status = "No EPG mapping for this channel.";
                return;
            }

            IsLoading = true;
            Status = force ? "Refreshing program information..." : "Loading program information...";

            try
            {
                var now = DateTimeOffset.Now;
                // The window runs from two hours back to a day ahead; at 20:00 it covers 18:00
                // today to 20:00 tomorrow.
                var from = now.AddHours(-2);
                var to = now.AddHours(24);

                var programs = await _epg.GetProgramsAsync(channelId, from, to, ct).ConfigureAwait(true);
                // Results are also discarded if the user selected another channel while the fetch
                // was running.
                if (ct.IsCancellationRequested || !ReferenceEquals(channel, SelectedChannel)) return;

                foreach (var p in programs.OrderBy(x => x.Start))
                {
                    // IsLive and IsPast are computed once against the load time and stay fixed
                    // until the next load.
                    Programs.Add(new GuideProgramItem
                    {
                        TimeRange = $"{p.Start.ToLocalTime():HH:mm} – {p.Stop.ToLocalTime():HH:mm}",
                        Title = string.IsNullOrWhiteSpace(p.Title) ? "Program information" : p.Title,
                        Description = p.Description ?? "",
                        IsLive = p.Contains(now),
                        IsPast = p.Stop <= now
                    });
                }

                Status = Programs.Count == 0 ? "No program information available." : $"{Programs.Count} programs";
            }
            catch (OperationCanceledException) { }
            catch
            {
                if (!ct.IsCancellationRequested)
                    Status = "Program information is unavailable for this channel.";
            }
            finally
            {
                // Only the load that is still current clears IsLoading. A cancelled one leaves the
                // flag to the load that replaced it.
                if (!ct.IsCancellationRequested)
                    IsLoading = false;
            }
        }

        public sealed class GuideChannelItem
        {
            public string Name { get; set; } = "";
            public string Url { get; set; } = "";
            public string LogoUrl { get; set; }
            public string TvgId { get; set; }
        }

        public sealed class GuideProgramItem
        {
            public string TimeRange { get; set; } = "";
            public string Title { get; set; } = "";
            public string Description { get; set; } = "";
            public bool IsLive { get; set; }
            public bool IsPast { get; set; }
        }

        private sealed class RelayCommand : ICommand
        {
            private readonly Action _execute;

            public RelayCommand(Action execute) => _execute = execute;
            /// <summary>
            /// The command is always enabled. Execute itself does nothing when no channel is
            /// selected.
            /// </summary>
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter) => _execute();
            public event EventHandler CanExecuteChanged;
        }
    }
}
