/*
 * Holds the display data for one series and exposes two commands that call back into the caller's
 * open and close actions. The constructor replaces a blank title with "(no title)", rejects null
 * callbacks, and wraps each callback in a private command built without a predicate, so both
 * commands report as executable. MetaLine builds the header text from Year and Rating.
 */
namespace EVSAREL.Presentation.ViewModels.Series;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;

/// <summary>
/// Minimal, stable VM to drive the Series details overlay.
/// Exposed properties are intentionally string/widget friendly to keep XAML simple.
/// </summary>
public sealed class SeriesDetailsViewModel : Base.ViewModelBase
{
	private readonly Action _onOpen;
	private readonly Action _onClose;

	public string Title { get; }
	public string? PosterUrl { get; }
	public int? Year { get; }
	public double? Rating { get; }
	public string? Genres { get; }
	public string? Overview { get; }

	// Small helper for one-liner header, e.g. "2023 • ⭐ 8.2"
	public string MetaLine
	{
		// Empty parts are dropped before joining, so no stray bullet appears: year 2023 and rating
		// 8.2 give "2023 • ⭐ 8.2", rating 7 alone gives "⭐ 7.0", and neither gives "".
		get
		{
			var y = Year.HasValue ? Year.Value.ToString() : "";
			var r = Rating.HasValue ? $"⭐ {Rating:0.0}" : "";
			var parts = new List<string>();
			if (!string.IsNullOrWhiteSpace(y)) { parts.Add(y); }
			if (!string.IsNullOrWhiteSpace(r)) { parts.Add(r); }
			return string.Join(" • ", parts);
		}
	}

	public ICommand OpenCommand { get; }
	public ICommand CloseCommand { get; }

	public SeriesDetailsViewModel(string? title, string? posterUrl, int? year, double? rating, string? genres, string? overview, Action onOpen, Action onClose) {
		// The null-forgiving operator is sound here because the blank check has already ruled out
		// null.
		Title = string.IsNullOrWhiteSpace(title) ? "(no title)" : title!;
		PosterUrl = posterUrl;
		Year = year;
		Rating = rating;
		Genres = genres;
		Overview = overview;

		// Failing here means a command can never invoke a null delegate later.
		_onOpen = onOpen ?? throw new ArgumentNullException(nameof(onOpen));
		_onClose = onClose ?? throw new ArgumentNullException(nameof(onClose));

		OpenCommand = new RelayCommand(() => _onOpen());
		CloseCommand = new RelayCommand(() => _onClose());
	}

	private sealed class RelayCommand : ICommand
	{
		private readonly Action _execute;
		private readonly Func<bool>? _canExecute;

		public RelayCommand(Action execute, Func<bool>? canExecute = null) {
			_execute = execute ?? throw new ArgumentNullException(nameof(execute));
			_canExecute = canExecute;
		}

		/// <summary>
		/// With no predicate supplied, the command is treated as executable.
		/// </summary>
		public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
		public void Execute(object? parameter) => _execute();
		public event EventHandler? CanExecuteChanged;
		public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
	}
}
