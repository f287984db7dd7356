/*
 * Popup that shows one channel's program guide: the window builds a view model for the channel,
 * binds it and loads it when shown, and RefreshCommand runs the same load again. LoadAsync checks
 * that IEpgService is ready, resolves the channel id from tvg-id and name, then fetches programs
 * from two hours ago to 24 hours ahead. From that list it derives a now line, a next line and
 * time-ordered rows, and reports the not-ready and unmapped cases through Status.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EVSAREL.Core.Interfaces.Services;

namespace EVSAREL.Presentation.Views.Epg;

public sealed class EpgPopupViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly IEpgService _epg;
    private readonly string _channelName;
    private readonly string? _tvgId;

    public string ChannelName => $"EPG - {_channelName}";
    /// <summary>
    /// These have private setters and are announced only through RaiseAllChanged, so every path in
    /// LoadAsync must call it after assigning them.
    /// </summary>
    public string Status { get; private set; } = "";
    public string NowLine { get; private set; } = "";
    public string NextLine { get; private set; } = "";

    public System.Collections.ObjectModel.ObservableCollection<Row> Items { get; } = new();

    public System.Windows.Input.ICommand RefreshCommand { get; }

    public EpgPopupViewModel(IEpgService epg, string channelName, string? tvgId)
    {
        _epg = epg;
        _channelName = channelName;
        _tvgId = tvgId;
        RefreshCommand = new SimpleCommand(async () => await LoadAsync());
    }

    public async Task LoadAsync()
    {
        // Cleared up front so old rows disappear while the service call is awaited.
        Items.Clear();

        if (!_epg.IsReady)
        {
            Status = "EPG not ready. Open Settings > EPG and press Refresh/Test (or set EPG url).";
            NowLine = "";
            NextLine = "";
            RaiseAllChanged();
            return;
        }

        // A null, empty or whitespace id counts as a failed mapping.
        var channelId = _epg.ResolveChannelId(_tvgId, _channelName);
        if (string.IsNullOrWhiteSpace(channelId))
        {
            Status = "Channel not found in XMLTV (mapping failed). Try different tvg-id / name in playlist.";
            NowLine = "";
            NextLine = "";
            RaiseAllChanged();
            return;
        }

        var now = DateTimeOffset.Now;
        var from = now.AddHours(-2);
        var to = now.AddHours(24);

        var programs = await _epg.GetProgramsAsync(channelId, from, to);

        // Current is the first program whose span [Start, Stop) contains now, so one ending
        // exactly now is excluded; next is the earliest start strictly later. At 20:30, with
        // 20:00-21:00 and 21:00-22:00, the first is current and the second is next.
        var nowP = programs.FirstOrDefault(p => p.Start <= now && now < p.Stop);
        var nextP = programs.Where(p => p.Start > now).OrderBy(p => p.Start).FirstOrDefault();

        if (nowP != null)
            NowLine = $"{Fmt(nowP.Start)} - {Fmt(nowP.Stop)}  {nowP.Title}";
        else
            NowLine = "(no current program)";

        if (nextP != null)
            NextLine = $"{Fmt(nextP.Start)} - {Fmt(nextP.Stop)}  {nextP.Title}";
        else
            NextLine = "(no next program)";

        // Cleared again after the wait, so an overlapping load's rows are replaced, not doubled.
        Items.Clear();
        foreach (var p in programs.OrderBy(p => p.Start))
        {
            Items.Add(new Row
            {
                TimeRange = Fmt(p.Start) + " - " + Fmt(p.Stop),
                Title = p.Title ?? "",
                Description = p.Description ?? ""
            });
        }

        Status = $"Loaded {Items.Count} programs.";
        RaiseAllChanged();
    }

    /// <summary>
    /// Converts to the local offset before printing 24-hour hours and minutes.
    /// </summary>
    private static string Fmt(DateTimeOffset dt) => dt.ToLocalTime().ToString("HH:mm");

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    // An empty name refreshes every binding: Status and the now/next lines change together.
    private void RaiseAllChanged() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));

    public sealed class Row
    {
        public string TimeRange { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// Wraps an async delegate; Execute starts it without handing back a task, and CanExecute is
    /// always true.
    /// </summary>
    private sealed class SimpleCommand : System.Windows.Input.ICommand
    {
        private readonly Func<Task> _exec;
        public SimpleCommand(Func<Task> exec) => _exec = exec;
        public bool CanExecute(object? parameter) => true;
        public async void Execute(object? parameter) => await _exec();
        public event EventHandler? CanExecuteChanged;
    }
}

public partial class EpgPopupWindow : Window
{
    private readonly EpgPopupViewModel _vm;

    public EpgPopupWindow(IEpgService epg, string channelName, string? tvgId)
    {
        InitializeComponent();
        _vm = new EpgPopupViewModel(epg, channelName, tvgId);
        DataContext = _vm;
        // The first load runs once the window is loaded, after DataContext is set.
        Loaded += async (_, __) => await _vm.LoadAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
