/*
 * Drives a clock display. A one-second DispatcherTimer updates Now, and its setter raises change
 * notifications for the hand angles and the formatted time and date. A handler on
 * GeneralPreferences.Changed re-raises only the two text properties, so a switch between 12- and
 * 24-hour format shows up without waiting for the next tick.
 */
using EVSAREL.Core.Models.Settings;
using EVSAREL.Presentation.ViewModels.Base;
using System;
using System.Windows.Threading;

namespace EVSAREL.Presentation.ViewModels.Clock;

public sealed class ClockViewModel : ViewModelBase
{
    private readonly DispatcherTimer _timer;

    public ClockViewModel()
    {
        GeneralPreferences.Changed += () =>
        {
            OnPropertyChanged(nameof(TimeText));
            OnPropertyChanged(nameof(DateText));
        };

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1.0)
        };

        _timer.Tick += (_, _) =>
        {
            Now = DateTime.Now;
        };

        _timer.Start();
    }

    private DateTime _now = DateTime.Now;
    public DateTime Now
    {
        get => _now;
        private set
        {
            _now = value;

            OnPropertyChanged(nameof(Now));
            OnPropertyChanged(nameof(HourAngle));
            OnPropertyChanged(nameof(MinuteAngle));
            OnPropertyChanged(nameof(SecondAngle));
            OnPropertyChanged(nameof(TimeText));
            OnPropertyChanged(nameof(DateText));
        }
    }

    // Drehwinkel im Uhrzeigersinn (Hour/Minute/Second)
    public double HourAngle => (Now.Hour % 12) * 30.0 + Now.Minute * 0.5;
    /// <summary>
    /// Each minute is 6 degrees, and each second adds a tenth of a degree so the hand moves
    /// smoothly; 10:15:30 gives 90 + 3 = 93 degrees.
    /// </summary>
    public double MinuteAngle => Now.Minute * 6.0 + Now.Second * 0.1;
    public double SecondAngle => Now.Second * 6.0;
    public string TimeText => GeneralPreferences.Use24Hour
        ? Now.ToString("HH:mm")
        : Now.ToString("h:mm tt");
    public string DateText => Now.ToString("dd.MM.yyyy");
}
