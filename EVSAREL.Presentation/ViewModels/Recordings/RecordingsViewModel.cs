/*
 * Lists the .ts files in the shared recording service's folder, newest first, as items with a
 * readable channel name and a date-and-size line. It exposes commands to reload the list, open or
 * change the folder, play a file in the player overlay and delete a file. Each action that changes
 * the folder or finds a stale entry ends in Reload. Reload rebuilds Items and raises DirectoryPath
 * and RecordingCount, which change nowhere else.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.ViewModels.Base;
using EVSAREL.Presentation.ViewModels.Player;

namespace EVSAREL.Presentation.ViewModels.Recordings;

public sealed class RecordingsViewModel : ViewModelBase
{
    public sealed class RecordingItem
    {
        public string Path { get; set; } = "";
        public string ChannelName { get; set; } = "";
        public string MetaText { get; set; } = "";
    }

    /// <summary>
    /// The shared instance provides the folder path and the path of the recording in progress.
    /// </summary>
    private readonly RecordingService _recording = RecordingService.Instance;
    private readonly PlayerOverlayViewModel _player;

    public ObservableCollection<RecordingItem> Items { get; } = [];
    public string DirectoryPath => _recording.RecordingsDirectoryPath;
    /// <summary>
    /// Computed from Items, so Reload has to raise it by hand.
    /// </summary>
    public int RecordingCount => Items.Count;

    private string _status = "";
    public string Status
    {
        get => _status;
        private set { if (_status != value) { _status = value; OnPropertyChanged(nameof(Status)); } }
    }

    public ICommand ReloadCommand { get; }
    public ICommand OpenDirectoryCommand { get; }
    public ICommand ChangeDirectoryCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand DeleteCommand { get; }

    public RecordingsViewModel(PlayerOverlayViewModel player)
    {
        _player = player ?? throw new ArgumentNullException(nameof(player));
        ReloadCommand = new RelayCommand(() => Reload());
        OpenDirectoryCommand = new RelayCommand(OpenDirectory);
        ChangeDirectoryCommand = new RelayCommand(ChangeDirectory);
        // Both item commands reject a null or non-RecordingItem parameter in CanExecute and check
        // again in Execute.
        PlayCommand = new RelayCommand<RecordingItem>(Play, item => item != null);
        DeleteCommand = new RelayCommand<RecordingItem>(Delete, item => item != null);
        Reload();
    }

    private void Reload()
    {
        Items.Clear();
        try
        {
            // Creating the folder first keeps enumeration from failing on first use or after a
            // folder change.
            Directory.CreateDirectory(DirectoryPath);
            // Only top-level .ts files are listed, ordered by last write time, newest first.
            foreach (var path in Directory.EnumerateFiles(DirectoryPath, "*.ts", SearchOption.TopDirectoryOnly)
                .OrderByDescending(File.GetLastWriteTime))
            {
                var file = new FileInfo(path);
                Items.Add(new RecordingItem
                {
                    Path = path,
                    ChannelName = DisplayName(file),
                    MetaText = $"{file.LastWriteTime:dd.MM.yyyy HH:mm}   •   {FormatBytes(file.Length)}"
                });
            }
            Status = Items.Count == 1 ? "1 recording" : $"{Items.Count} recordings";
        }
        catch (Exception ex)
        {
            // Items may hold the entries added before the failure; the message explains the rest.
            Status = "Recordings unavailable: " + ex.Message;
        }
        // Raised on both the success and failure paths, since SetDirectory may have changed the
        // path.
        OnPropertyChanged(nameof(DirectoryPath));
        OnPropertyChanged(nameof(RecordingCount));
    }

    private void OpenDirectory()
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            // UseShellExecute hands the folder path to the shell, which opens it in the default
            // folder viewer.
            Process.Start(new ProcessStartInfo { FileName = DirectoryPath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    private void ChangeDirectory()
    {
        try
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Choose BumPlayer recording directory",
                InitialDirectory = DirectoryPath,
                Multiselect = false
            };
            // ShowDialog returns a nullable bool, so cancel and close both count as not true.
            if (dialog.ShowDialog() != true) return;
            _recording.SetDirectory(dialog.FolderName);
            Reload();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "BumPlayer Recordings", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Play(RecordingItem? item)
    {
        // A file removed outside the app triggers a reload, which drops the stale entry instead of
        // playing it.
        if (item == null || !File.Exists(item.Path))
        {
            Reload();
            return;
        }
        _player.OpenSingle(item.ChannelName, item.Path, false, false);
    }

    private void Delete(RecordingItem? item)
    {
        if (item == null || !File.Exists(item.Path))
        {
            Reload();
            return;
        }
        // The file currently being written cannot be deleted; paths are compared ignoring case.
        if (_recording.IsRecording &&
            string.Equals(_recording.ActiveFilePath, item.Path, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Stop this recording before deleting it.", "BumPlayer Recordings",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show($"Delete \"{item.ChannelName}\"?", "Delete recording?",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            File.Delete(item.Path);
            Reload();
        }
        catch (Exception ex)
        {
            Status = "Delete failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Matches a trailing underscore, eight digits, an underscore and six digits at the end of the
    /// file name.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TimestampSuffix =
        new(@"_(?<date>\d{8})_(?<time>\d{6})$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// For "Channel_One_11112222_333444.ts" the suffix is cut at the match index and underscores
    /// become spaces, giving "Channel One".
    /// </summary>
    private static string DisplayName(FileInfo file)
    {
        var name = Path.GetFileNameWithoutExtension(file.Name);
        var match = TimestampSuffix.Match(name);
        if (match.Success) name = name[..match.Index];
        return name.Replace('_', ' ').Trim();
    }

    /// <summary>
    /// 1,572,864 bytes gives "1.5 MB" and 500 bytes gives "0.5 KB"; negative sizes show as "0.0
    /// KB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024d * 1024 * 1024) return $"{bytes / 1024d / 1024 / 1024:0.00} GB";
        if (bytes >= 1024d * 1024) return $"{bytes / 1024d / 1024:0.0} MB";
        return $"{Math.Max(0, bytes) / 1024d:0.0} KB";
    }

    private sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        public RelayCommand(Action execute) => _execute = execute;
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => _execute();
        public event EventHandler? CanExecuteChanged;
    }

    private sealed class RelayCommand<T> : ICommand where T : class
    {
        private readonly Action<T?> _execute;
        private readonly Func<T?, bool>? _can;
        public RelayCommand(Action<T?> execute, Func<T?, bool>? can = null)
        {
            _execute = execute;
            _can = can;
        }
        /// <summary>
        /// A null or wrongly typed parameter fails the type test before the predicate runs.
        /// </summary>
        public bool CanExecute(object? parameter) => parameter is T value && (_can?.Invoke(value) ?? true);
        public void Execute(object? parameter)
        {
            if (parameter is T value && CanExecute(value)) _execute(value);
        }
        public event EventHandler? CanExecuteChanged;
    }
}
