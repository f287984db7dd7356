/*
 * Settings home list that, once loaded, moves keyboard focus to the first button inside the first
 * list item, so the page can be used from the keyboard straight away.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EVSAREL.Presentation.Views.Settings;

public partial class SettingsHomeView : UserControl
{
    public SettingsHomeView()
    {
        InitializeComponent();
        Loaded += SettingsHomeView_Loaded;
    }

    private void SettingsHomeView_Loaded(object sender, RoutedEventArgs e)
    {
        // The work is deferred to Background priority, and UpdateLayout forces container
        // generation. Without both, ContainerFromIndex(0) can still return null and no focus is
        // set.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsVisible || SettingsList.Items.Count == 0)
                return;

            SettingsList.UpdateLayout();
            if (SettingsList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem item)
            {
                var btn = FindVisualChild<Button>(item);
                if (btn is not null)
                {
                    btn.Focus();
                    Keyboard.Focus(btn);
                }
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first descendant of type T, or null
    /// when there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;

            var result = FindVisualChild<T>(child);
            if (result is not null)
                return result;
        }

        return null;
    }
}
