/*
 * Holds the fixed details of one video item for a details view and exposes play and close commands
 * that call back into the actions given by the creator. All values are set once in the constructor
 * and never change.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using EVSAREL.Presentation.ViewModels.Base;

namespace EVSAREL.Presentation.ViewModels.Vod;

public sealed class VodDetailsViewModel : ViewModelBase
{
    private readonly Action _onPlay;
    private readonly Action _onClose;

    public string Title { get; }
    public string? PosterUrl { get; }
    public int? Year { get; }
    public double? Rating { get; }
    public string? Genres { get; }
    public int? RuntimeMinutes { get; }
    public string? Overview { get; }
    public string StreamUrl { get; }

    /// <summary>
    /// Joins only the parts that are present; for example, year 2020, rating 7.46 and 118 minutes
    /// give "2020 • ⭐ 7.5 • 118 min", and with no values it is empty.
    /// </summary>
    public string MetaLine
    {
        get
        {
            var year = Year?.ToString() ?? "";
            var rating = Rating is not null ? $"⭐ {Rating:0.0}" : "";
            var runtime = RuntimeMinutes is not null ? $"{RuntimeMinutes} min" : "";

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(year)) parts.Add(year);
            if (!string.IsNullOrWhiteSpace(rating)) parts.Add(rating);
            if (!string.IsNullOrWhiteSpace(runtime)) parts.Add(runtime);

            return string.Join(" • ", parts);
        }
    }

    public ICommand PlayCommand { get; }
    public ICommand CloseCommand { get; }

    public VodDetailsViewModel(
        string title,
        string streamUrl,
        string? posterUrl,
        int? year,
        double? rating,
        string? genres,
        int? runtimeMinutes,
        string? overview,
        Action onPlay,
        Action onClose)
    {
        // A blank title is shown as "(no title)", and a null stream URL is stored as an empty
        // string, so both properties are never null.
        Title = string.IsNullOrWhiteSpace(title) ? "(no title)" : title;
        StreamUrl = streamUrl ?? "";
        PosterUrl = posterUrl;
        Year = year;
        Rating = rating;
        Genres = genres;
        RuntimeMinutes = runtimeMinutes;
        Overview = overview;

        _onPlay = onPlay ?? throw new ArgumentNullException(nameof(onPlay));
        _onClose = onClose ?? throw new ArgumentNullException(nameof(onClose));

        // Play is offered only when there is a non-blank stream URL to play.
        PlayCommand = new RelayCommand(() => _onPlay(), () => !string.IsNullOrWhiteSpace(StreamUrl));
        CloseCommand = new RelayCommand(() => _onClose());
    }

    // Tiny relay command local to this VM
    private sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate the command is always executable; both members ignore the command
        /// parameter.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute();

        public event EventHandler? CanExecuteChanged;
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
