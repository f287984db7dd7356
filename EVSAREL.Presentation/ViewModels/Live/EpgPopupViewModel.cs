/*
 * Drives a popup that lists a channel's programme guide. SetChannel stores the requested id and
 * display name and resolves them through the EPG service, and the toggle command loads the guide
 * before it opens the popup. Load24hAsync queries the service for the next 24 hours, then a wider
 * window, then the raw requested id in both windows, and stops at the first non-empty result. Each
 * program becomes an EpgRow whose on-air flag and progress are fixed against one shared timestamp,
 * and the first on-air row becomes NowItem. Status reports which id and window produced the list,
 * and Error carries any exception message.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using EVSAREL.Presentation.ViewModels.Base;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Epg;

namespace EVSAREL.Presentation.ViewModels.Live
{
    public sealed class EpgPopupViewModel : ViewModelBase  
    {
        /// <summary>
        /// Required service: the constructor rejects null, so the toggle and load paths can call it
        /// directly.
        /// </summary>
        private readonly IEpgService _epg;
        private bool _isOpen;

        /// <summary>
        /// Holds the rows of the latest load, ordered by start time. Every Load24hAsync call clears
        /// it first, so a failed or empty load leaves it empty.
        /// </summary>
        public ObservableCollection<EpgRow> Items24h { get; } = new ObservableCollection<EpgRow>();

        public EpgPopupViewModel(IEpgService epg)
        {
            _epg = epg ?? throw new ArgumentNullException(nameof(epg));

            // Toggling goes through the async command, which refuses to run again while a load is
            // in progress, so rapid clicks can't start overlapping loads.
            ToggleOpenCommand = new AsyncRelayCommand(ToggleOpenAsync);
            CloseCommand = new RelayCommand(() => IsOpen = false);
        }

        /// <summary>
        /// _requestedId is the caller's id, trimmed and never null. _channelName is optional and
        /// feeds both resolution and the label.
        /// </summary>
        private string _requestedId = "";
        private string _channelName = "";

        /// <summary>
        /// Only stores the values and resolves the id; it does not load programs, so an open popup
        /// keeps its old rows until the next Load24hAsync.
        /// </summary>
        public void SetChannel(string epgChannelId, string channelName = null)
        {
            _requestedId = epgChannelId?.Trim() ?? "";
            _channelName = channelName?.Trim() ?? "";
            ResolveIds();
            OnPropertyChanged(nameof(ChannelLabel));
        }

        /// <summary>
        /// The id actually queried. It is the service's mapping when the service is ready and
        /// returns a non-blank value, and otherwise the requested id.
        /// </summary>
        private string _resolvedId = "";

        /// <summary>
        /// Falls back to the requested id on any exception, so a failed lookup never blanks an id
        /// the caller supplied. Example: requested 'abc' with a service that isn't ready gives
        /// 'abc'; a ready service that returns null also gives 'abc'.
        /// </summary>
        private void ResolveIds()
        {
            try
            {
                // Cleared first so the previous channel's mapping can't survive a skipped or
                // failed lookup.
                _resolvedId = "";

                if (_epg != null && _epg.IsReady)
                    _resolvedId = _epg.ResolveChannelId(_requestedId, _channelName) ?? "";

                if (string.IsNullOrWhiteSpace(_resolvedId))
                    _resolvedId = _requestedId;
            }
            catch
            {
                _resolvedId = _requestedId;
            }
        }

        /// <summary>
        /// Prefers the display name, then the raw requested id. Example: name '' and id 'abc' gives
        /// 'EPG - abc'.
        /// </summary>
        public string ChannelLabel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_channelName))
                    return "EPG - " + _channelName;

                if (!string.IsNullOrWhiteSpace(_requestedId))
                    return "EPG - " + _requestedId;

                return "EPG";
            }
        }

        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                if (_isOpen == value) return;
                _isOpen = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The earliest-starting row whose time span contains the load timestamp, or null when no
        /// row does; each load resets it to null.
        /// </summary>
        public EpgRow NowItem
        {
            get => _nowItem;
            private set
            {
                if (ReferenceEquals(_nowItem, value)) return;
                _nowItem = value;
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

        private string _error = "";
        public string Error
        {
            get => _error;
            private set
            {
                if (_error == value) return;
                _error = value;
                OnPropertyChanged();
            }
        }

        private EpgRow _nowItem;

        public ICommand ToggleOpenCommand { get; }
        public ICommand CloseCommand { get; }

        /// <summary>
        /// Clears Error but keeps Status. When the service isn't ready, the popup stays as it was.
        /// Opening awaits the load, so the popup appears only after its rows are filled or the
        /// status explains why there are none.
        /// </summary>
        private async Task ToggleOpenAsync()
        {
            Error = "";

            if (_epg.IsReady == false)
            {
                Status = "EPG: Not ready.";
                return;
            }

            if (IsOpen == false)
            {
                await Load24hAsync();
                IsOpen = true;
            }
            else
            {
                IsOpen = false;
            }
        }

        /// <summary>
        /// Never throws: any exception from resolution or the service ends as Status 'EPG: Error.'
        /// with the message in Error.
        /// </summary>
        public async Task Load24hAsync()
        {
            Error = "";
            Items24h.Clear();
            NowItem = null;

            try
            {
                ResolveIds();

                if (string.IsNullOrWhiteSpace(_resolvedId))
                {
                    Status = "EPG: No channel id.";
                    return;
                }

                // One timestamp serves every query window and every row's IsNow and progress, so
                // the rows agree with each other.
                var now = DateTimeOffset.Now;

                // Window 1: from now -> next 24h
                var win1From = now;
                var win1To = now.AddHours(24);

                // Window 2 fallback: a wider range for guides whose times look shifted.
                var win2From = now.AddHours(-12);
                // The second window spans 48 hours. At 20:00 it asks for 08:00 today through 08:00
                // two days later.
                var win2To = now.AddHours(36);

                Status = "EPG: Loading... (id='" + _resolvedId + "')";

                var list = await _epg.GetProgramsAsync(_resolvedId, win1From, win1To);
                // used and usedId record which query produced the list, for the status text.
                var used = "now..+24h";
                var usedId = _resolvedId;

                // A null or empty result counts as no data; the wider window replaces the list
                // only if it returns something.
                if (list == null || list.Count == 0)
                {
                    var alt = await _epg.GetProgramsAsync(_resolvedId, win2From, win2To);
                    if (alt != null && alt.Count > 0)
                    {
                        list = alt;
                        used = "now-12h..now+36h";
                    }
                }

                // The raw id is retried only when it differs from the resolved one, ignoring case;
                // otherwise the same two queries would simply repeat.
                if ((list == null || list.Count == 0) &&
                    !string.IsNullOrWhiteSpace(_requestedId) &&
                    !string.Equals(_requestedId, _resolvedId, StringComparison.OrdinalIgnoreCase))
                {
                    // Final pass: try the raw requested id in both windows.
                    var alt1 = await _epg.GetProgramsAsync(_requestedId, win1From, win1To);
                    if (alt1 != null && alt1.Count > 0)
                    {
                        list = alt1;
                        used = "now..+24h";
                        usedId = _requestedId;
                    }
                    else
                    {
                        var alt2 = await _epg.GetProgramsAsync(_requestedId, win2From, win2To);
                        if (alt2 != null && alt2.Count > 0)
                        {
                            list = alt2;
                            used = "now-12h..now+36h";
                            usedId = _requestedId;
                        }
                    }
                }

                // Only a successful retry changes used, so when every query came back empty the
                // window label still reads the first window.
                if (list == null || list.Count == 0)
                {
                    Status = $"EPG: 0 items. (resolved='{_resolvedId}', requested='{_requestedId}', window={used})";
                    return;
                }

                // Rows are sorted by Start whatever order the service returns. If programs
                // overlap, NowItem takes the earliest-starting on-air one.
                foreach (var p in list.OrderBy(x => x.Start))
                {
                    var row = new EpgRow(p, now);
                    Items24h.Add(row);

                    if (row.IsNow && NowItem == null)
                        NowItem = row;
                }

                Status = $"EPG: {Items24h.Count} items. (id='{usedId}', window={used})";
            }
            catch (Exception ex)
            {
                Status = "EPG: Error.";
                Error = ex.Message;
            }
        }

        /// <summary>
        /// Wraps one program with values computed once at construction. IsNow and ProgressPercent
        /// do not move as time passes; only a reload refreshes them.
        /// </summary>
        public sealed class EpgRow : ViewModelBase  
        {
            public EpgProgram Program { get; }

            public EpgRow(EpgProgram p, DateTimeOffset now)
            {
                Program = p;
                // Uses a half-open interval: a program starting exactly at now is on air, and one
                // ending exactly at now is not.
                IsNow = p.Start <= now && now < p.Stop;
                ProgressPercent = IsNow ? CalcProgressPercent(p, now) : 0;
            }

            public string Title => Program.Title ?? "";
            public string Description => (Program.Description ?? "").Trim();
            public DateTimeOffset Start => Program.Start;
            public DateTimeOffset Stop => Program.Stop;
            public bool IsNow { get; }
            public int ProgressPercent { get; }

            /// <summary>
            /// Returns the elapsed fraction of the program, clamped to 0..1 and rounded to a whole
            /// percent. Example: 20:00–21:00 at 20:15 gives 900/3600 = 0.25, so 25. A zero or
            /// negative duration returns 0 before any division.
            /// </summary>
            private static int CalcProgressPercent(EpgProgram p, DateTimeOffset now)
            {
                try
                {
                    var total = (p.Stop - p.Start).TotalSeconds;
                    if (total <= 0) return 0;

                    var done = (now - p.Start).TotalSeconds;
                    var pct = done / total;

                    if (pct < 0) pct = 0;
                    if (pct > 1) pct = 1;

                    return (int)Math.Round(pct * 100.0);
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Runs a synchronous action; with no predicate it is always executable.
        /// </summary>
        private sealed class RelayCommand : ICommand
        {
            private readonly Action _execute;
            private readonly Func<bool> _can;
            public RelayCommand(Action execute, Func<bool> canExecute = null)
            {
                _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                _can = canExecute;
            }
            public bool CanExecute(object parameter) => _can?.Invoke() ?? true;
            public void Execute(object parameter) => _execute();
            public event EventHandler CanExecuteChanged;
        }

        /// <summary>
        /// Disables itself while its task runs. _busy makes CanExecute false, and CanExecuteChanged
        /// fires on entry and exit so bound controls re-query.
        /// </summary>
        private sealed class AsyncRelayCommand : ICommand
        {
            private readonly Func<Task> _execute;
            private readonly Func<bool> _can;
            private bool _busy;

            public AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute = null)
            {
                _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                _can = canExecute;
            }

            public bool CanExecute(object parameter)
            {
                return !_busy && (_can?.Invoke() ?? true);
            }

            /// <summary>
            /// The finally block clears _busy even when the task throws, so the command does not
            /// stay disabled after a failure.
            /// </summary>
            public async void Execute(object parameter)
            {
                if (!CanExecute(parameter)) return;

                try
                {
                    _busy = true;
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                    await _execute().ConfigureAwait(true);
                }
                finally
                {
                    _busy = false;
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            public event EventHandler CanExecuteChanged;
        }
    }
}
