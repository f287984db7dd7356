/*
 * Holds the view model currently shown and raises PropertyChanged when it changes, so a bound view
 * can swap its content. The generic NavigateTo resolves the view model from the
 * dependency-injection container, so whether it gets a fresh or a shared instance follows that
 * type's registration. The other overload takes a given instance.
 */
using System;
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using EVSAREL.Presentation.ViewModels.Base;

namespace EVSAREL.Presentation.Services;

public sealed class NavigationService : INavigationService, INotifyPropertyChanged
{
    private readonly IServiceProvider _services;
    private ViewModelBase? _currentViewModel;

    public ViewModelBase? CurrentViewModel
    {
        get => _currentViewModel;
        private set
        {
            // Navigating to the instance already shown raises no change notification.
            if (ReferenceEquals(_currentViewModel, value)) return;
            _currentViewModel = value;
            OnPropertyChanged(nameof(CurrentViewModel));
        }
    }

    public NavigationService(IServiceProvider services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    public void NavigateTo<TViewModel>() where TViewModel : ViewModelBase
    {
        // Throws if TViewModel has no registration in the container.
        var vm = _services.GetRequiredService<TViewModel>();
        CurrentViewModel = vm;
    }

    public void NavigateTo(ViewModelBase viewModel)
    {
        CurrentViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
