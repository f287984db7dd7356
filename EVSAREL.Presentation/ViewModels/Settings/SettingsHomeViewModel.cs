/*
 * Supplies the settings home screen with a fixed list of sections, built once in the constructor
 * in display order. Each section carries a key, title, subtitle, icon glyph and color string.
 * Choosing a section runs OpenSectionCommand, which passes the item's key, title and subtitle,
 * together with the MainViewModel, to SettingsUtilityWindow.Open. Sign-out uses the command
 * MainViewModel already exposes rather than one defined here.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using EVSAREL.Presentation.ViewModels.Base;
using EVSAREL.Presentation.ViewModels.Shell;
using EVSAREL.Presentation.Views.Settings;

namespace EVSAREL.Presentation.ViewModels.Settings
{
    public sealed class SettingsHomeViewModel : ViewModelBase
    {
        /// <summary>
        /// Immutable after construction, so it raises no change notifications and bindings read
        /// each value once.
        /// </summary>
        public sealed class SettingsSectionItem
        {
            public SettingsSectionItem(string key, string title, string subtitle, string iconGlyph, string color)
            {
                Key = key;
                Title = title;
                Subtitle = subtitle;
                IconGlyph = iconGlyph;
                Color = color;
            }
            public string Key { get; }
            public string Title { get; }
            public string Subtitle { get; }
            public string IconGlyph { get; }
            public string Color { get; }
        }

        /// <summary>
        /// Required at construction; it backs SignOutCommand and is handed to every utility window
        /// opened from here.
        /// </summary>
        private readonly MainViewModel _main;

        public ObservableCollection<SettingsSectionItem> Sections { get; } = new();
        public ICommand OpenSectionCommand { get; }
        /// <summary>
        /// Expression-bodied, so each read returns whatever command MainViewModel holds at that
        /// moment.
        /// </summary>
        public ICommand SignOutCommand => _main.SignOutCommand;

        public SettingsHomeViewModel(MainViewModel main)
        {
            _main = main ?? throw new ArgumentNullException(nameof(main));
            // The order of these calls is the order shown on screen. Each key is the value
            // SettingsUtilityWindow.Open receives to pick the section.
            Sections.Add(new SettingsSectionItem("accounts", "Accounts & Playlists", "Manage playlists", "\uE77B", "#68A8FF"));
            Sections.Add(new SettingsSectionItem("continue", "Continue Watching", "Resume films and episodes", "\uE768", "#66FFB2"));
            Sections.Add(new SettingsSectionItem("history", "Recently Watched", "Films and episodes on this playlist", "\uE81C", "#68A8FF"));
            Sections.Add(new SettingsSectionItem("general", "General", "Themes, backgrounds, language and startup", "\uE713", "#E7EDF7"));
            Sections.Add(new SettingsSectionItem("epg", "EPG & Live Guide", "Source, refresh interval and cache", "\uE787", "#8DBBFF"));
            Sections.Add(new SettingsSectionItem("categories", "Category Management", "Hide, restore or lock Live TV categories", "\uE890", "#66FFB2"));
            Sections.Add(new SettingsSectionItem("player", "Player & Stream", "Stream format and playback behavior", "\uE768", "#75C9FF"));
            Sections.Add(new SettingsSectionItem("parental", "Parental Control", "PIN and content lock status", "\uE72E", "#FF5C73"));
            Sections.Add(new SettingsSectionItem("speed", "Internet Speed Test", "Measure download, upload and ping", "\uE9D9", "#55C7FF"));
            Sections.Add(new SettingsSectionItem("vpn", "VPN Check", "VPN status and active network transport", "\uEA18", "#58E28C"));
            Sections.Add(new SettingsSectionItem("storage", "Storage, Backup & Reset", "Backup, clear data and factory reset", "\uE8B7", "#FFC44D"));
            Sections.Add(new SettingsSectionItem("updates", "Updates", "Installed version and update preferences", "\uE72C", "#5BE3C0"));
            Sections.Add(new SettingsSectionItem("external", "External Players", "Configure external-player handoff preferences", "\uE8A7", "#51D9E8"));
            Sections.Add(new SettingsSectionItem("diagnostics", "Advanced & Diagnostics", "Version, device information and safe report", "\uE90F", "#E7EDF7"));
            Sections.Add(new SettingsSectionItem("about", "About", "App information, version and legal player notice", "\uE946", "#E7EDF7"));

            // Built after the list is filled; its parameter must be a SettingsSectionItem for it
            // to run.
            OpenSectionCommand = new RelayCommand<SettingsSectionItem>(OpenSection);
        }

        private void OpenSection(SettingsSectionItem? item)
        {
            // A null item is ignored instead of opening a window.
            if (item is null) return;
            SettingsUtilityWindow.Open(item.Key, item.Title, item.Subtitle, _main);
        }

        /// <summary>
        /// CanExecute is true only when the parameter is a T, and Execute does nothing for any
        /// other parameter, so a binding that passes the wrong type silently has no effect.
        /// </summary>
        private sealed class RelayCommand<T> : ICommand where T : class
        {
            private readonly Action<T> _execute;

            public RelayCommand(Action<T> execute)
            {
                _execute = execute;
            }

            public bool CanExecute(object? parameter) => parameter is T;

            public void Execute(object? parameter)
            {
                if (parameter is T value)
                    _execute(value);
            }

            public event EventHandler? CanExecuteChanged;
        }
    }
}
