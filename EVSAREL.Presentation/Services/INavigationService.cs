using System.ComponentModel;
using EVSAREL.Presentation.ViewModels.Base;

namespace EVSAREL.Presentation.Services;

/// <summary>
/// Holds the page view model the shell shows; PropertyChanged reports CurrentViewModel.
/// </summary>
public interface INavigationService : INotifyPropertyChanged
{
    ViewModelBase? CurrentViewModel { get; }

    void NavigateTo<TViewModel>() where TViewModel : ViewModelBase;
    void NavigateTo(ViewModelBase viewModel);
}
