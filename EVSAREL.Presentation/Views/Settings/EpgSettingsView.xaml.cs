/*
 * Settings view that, once loaded, resolves its EpgSettingsViewModel from ServiceLocator.Current
 * unless that view model is already its data context. If no locator is set or resolution throws,
 * the error is swallowed and the view stays unbound.
 */
using System.Windows;
using System.Windows.Controls;
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.ViewModels.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace EVSAREL.Presentation.Views.Settings;

public partial class EpgSettingsView : UserControl
{
    public EpgSettingsView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is EpgSettingsViewModel)
                return;

            var services = ServiceLocator.Current;
            if (services == null)
                return;

            DataContext = services.GetRequiredService<EpgSettingsViewModel>();
        }
        catch
        {
        }
    }
}
