using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EVSAREL.Presentation.ViewModels.Base;

/// <summary>
/// Base of every view model: raises PropertyChanged for the caller's property by default.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
