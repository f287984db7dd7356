/*
 * Backs a settings screen covering the colour theme and two accent colours, TMDB options, player
 * defaults, the guide (EPG) source and the user profiles with their playlist sources. Theme,
 * accent, TMDB and guide setters start a save without waiting as soon as their value changes.
 * Player defaults and profile edits are sent only by their commands. Construction starts a load
 * with the _isLoading flag raised, so the setters refresh the view but do not write back. Each
 * settings save reloads the stored AppSettings, copies this model's fields over it and keeps the
 * merged object as the working copy, while profile commands call the profile service, reload the
 * list and report through Status.
 */
using EVSAREL.Core.Enums;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Profiles;
using EVSAREL.Core.Models.Settings;
using EVSAREL.Presentation.Themes;
using EVSAREL.Presentation.ViewModels.Base;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace EVSAREL.Presentation.ViewModels.Settings
{
    public sealed class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Pairs a display name with an AccentColor for the accent pickers; the sidebar list holds
        /// the same option objects as the main list.
        /// </summary>
        public sealed class AccentOption
        {
            public string Name { get; }
            public AccentColor Value { get; }
            public AccentOption(string name, AccentColor value)
            {
                Name = name;
                Value = value;
            }
        }

        /// <summary>
        /// Minimal ICommand that can always run and ignores its parameter; the commands built in
        /// the constructor wrap lambdas that start async work without awaiting it.
        /// </summary>
        private sealed class RelayCommand : ICommand
        {
            private readonly Action _execute;

            public RelayCommand(Action execute)
            {
                _execute = execute;
            }

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter) => _execute();

            public event EventHandler CanExecuteChanged;
        }

        /// <summary>
        /// Used to load settings, and also to reload the stored settings before each save so they
        /// can be merged.
        /// </summary>
        private readonly ISettingsService _settingsService;
        private readonly IProfileService _profileService;

        /// <summary>
        /// Open flags of the four settings dialogs; each Open command clears all of them before
        /// setting its own, so after any command at most one is true.
        /// </summary>
        private bool _isGeneralModalOpen;
        private bool _isTmdbModalOpen;
        private bool _isUserModalOpen;
        private bool _isEpgModalOpen;

        public bool IsGeneralModalOpen
        {
            get => _isGeneralModalOpen;
            set
            {
                // Equal values return early, so closing an already closed dialog raises no change
                // notice.
                if (_isGeneralModalOpen == value) return;
                _isGeneralModalOpen = value;
                OnPropertyChanged();
            }
        }

        public bool IsTmdbModalOpen
        {
            get => _isTmdbModalOpen;
            set
            {
                if (_isTmdbModalOpen == value) return;
                _isTmdbModalOpen = value;
                OnPropertyChanged();
            }
        }

        public bool IsUserModalOpen
        {
            get => _isUserModalOpen;
            set
            {
                if (_isUserModalOpen == value) return;
                _isUserModalOpen = value;
                OnPropertyChanged();
            }
        }

        public bool IsEpgModalOpen
        {
            get => _isEpgModalOpen;
            set
            {
                if (_isEpgModalOpen == value) return;
                _isEpgModalOpen = value;
                OnPropertyChanged();
            }
        }

        public ICommand OpenGeneralModalCommand { get; }
        public ICommand OpenTmdbModalCommand { get; }
        public ICommand OpenUserModalCommand { get; }
        public ICommand OpenEpgModalCommand { get; }
        public ICommand CloseSettingsModalsCommand { get; }

        /// <summary>
        /// Shared by the Open commands, the close command, profile activation and the end of
        /// loading.
        /// </summary>
        private void CloseAllModals()
        {
            IsGeneralModalOpen = false;
            IsTmdbModalOpen = false;
            IsUserModalOpen = false;
            IsEpgModalOpen = false;
        }

        /// <summary>
        /// Working copy of the settings. LoadAsync replaces it with the loaded object and
        /// MergeIntoStoredAsync with the merged one, so a reference kept from before either call no
        /// longer receives later edits.
        /// </summary>
        private AppSettings _appSettings = new AppSettings();
        /// <summary>
        /// Raised while LoadAsync pushes loaded values through the setters; those setters still
        /// notify the view but return before applying themes or saving.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// Filled once by BuildAccentOptions; loading picks the selected entry from here by colour
        /// value.
        /// </summary>
        public ObservableCollection<AccentOption> AccentOptions { get; } = new();
        public ObservableCollection<AccentOption> SidebarAccentOptions { get; } = new();

        private AccentOption _selectedAccent;
        /// <summary>
        /// Compared by reference, since the options are fixed instances. Outside loading, a
        /// non-null choice is written to the working settings, applied to the running theme and
        /// saved without waiting; setting null only clears the selection.
        /// </summary>
        public AccentOption SelectedAccent
        {
            get => _selectedAccent;
            set
            {
                if (ReferenceEquals(_selectedAccent, value)) return;
                _selectedAccent = value;
                OnPropertyChanged();
                // The notice is raised before this check so that values set during loading still
                // reach the view.
                if (_isLoading) return;

                if (value != null)
                {
                    _appSettings.Accent = value.Value;
                    ThemeManager.ApplyAccent(value.Value);
                    _ = SaveAppSettingsAsync();
                }
            }
        }

        private AccentOption _selectedSidebarAccent;
        /// <summary>
        /// Same flow as SelectedAccent, for the sidebar colour and its own ThemeManager call.
        /// </summary>
        public AccentOption SelectedSidebarAccent
        {
            get => _selectedSidebarAccent;
            set
            {
                if (ReferenceEquals(_selectedSidebarAccent, value)) return;
                _selectedSidebarAccent = value;
                OnPropertyChanged();
                if (_isLoading) return;

                if (value != null)
                {
                    _appSettings.SidebarAccent = value.Value;
                    ThemeManager.ApplySidebarAccent(value.Value);
                    _ = SaveAppSettingsAsync();
                }
            }
        }

        /// <summary>
        /// Has no backing field and reads and writes the working settings directly, which is why
        /// LoadAsync raises its change notice by hand after replacing _appSettings.
        /// </summary>
        public ThemeMode Theme
        {
            get => _appSettings.Theme;
            set
            {
                if (_appSettings.Theme == value) return;
                _appSettings.Theme = value;
                OnPropertyChanged();
                if (_isLoading) return;

                ThemeManager.ApplyTheme(value);
                _ = SaveAppSettingsAsync();
            }
        }

        private bool _tmdbEnabled;
        /// <summary>
        /// Held in a field and copied to _appSettings.Tmdb only outside loading, followed by a
        /// save.
        /// </summary>
        public bool TmdbEnabled
        {
            get => _tmdbEnabled;
            set
            {
                if (_tmdbEnabled == value) return;
                _tmdbEnabled = value;
                OnPropertyChanged();
                if (_isLoading) return;

                _appSettings.Tmdb.Enabled = value;
                _ = SaveAppSettingsAsync();
            }
        }

        private string _tmdbLanguage = "en-US";
        public string TmdbLanguage
        {
            get => _tmdbLanguage;
            set
            {
                // Blank or null input falls back to en-US and other input is trimmed, so "  fr-FR
                // " is kept as "fr-FR" and setting the same trimmed text again is ignored.
                var v = (string.IsNullOrWhiteSpace(value) ? "en-US" : value.Trim());
                if (_tmdbLanguage == v) return;
                _tmdbLanguage = v;
                OnPropertyChanged();
                if (_isLoading) return;

                _appSettings.Tmdb.Language = v;
                _ = SaveAppSettingsAsync();
            }
        }

        private string _tmdbApiKey = "";
        public string TmdbApiKey
        {
            get => _tmdbApiKey;
            set
            {
                // The field keeps the text as typed, with null turned into empty, while the stored
                // key is trimmed, or null when blank, so the box and the saved value can differ by
                // surrounding spaces.
                var v = value ?? "";
                if (_tmdbApiKey == v) return;
                _tmdbApiKey = v;
                OnPropertyChanged();
                if (_isLoading) return;

                _appSettings.Tmdb.ApiKey = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
                _ = SaveAppSettingsAsync();
            }
        }

        /// <summary>
        /// Filled by LoadProfilesAsync with active profiles first, then by name.
        /// </summary>
        public ObservableCollection<UserProfile> Profiles { get; } = new();

        private UserProfile _selectedProfile;
        /// <summary>
        /// Changing the selection copies the profile into the editor fields, replacing any unsaved
        /// edits there, and re-announces the derived guide URL.
        /// </summary>
        public UserProfile SelectedProfile
        {
            get => _selectedProfile;
            set
            {
                if (ReferenceEquals(_selectedProfile, value)) return;
                _selectedProfile = value;
                OnPropertyChanged();
                LoadSelectedProfileToEditor();
                // Raised after the editor reload, so the guide URL is read from the new profile's
                // M3U URL.
                OnPropertyChanged(nameof(EpgEffectiveUrl));
            }
        }

        /// <summary>
        /// Fixed list of source types the editor offers; the chosen one is stored with the source
        /// by SaveSourceAsync.
        /// </summary>
        public ObservableCollection<PlaylistSourceType> SourceTypes { get; } =
            new ObservableCollection<PlaylistSourceType>
            {
                PlaylistSourceType.None,
                PlaylistSourceType.M3U_Url,
                PlaylistSourceType.M3U_File,
                PlaylistSourceType.Xtream,
                PlaylistSourceType.Stalker
            };

        /// <summary>
        /// Editor state only; it reaches the profile through SaveSourceAsync.
        /// </summary>
        private PlaylistSourceType _selectedSourceType = PlaylistSourceType.None;
        public PlaylistSourceType SelectedSourceType
        {
            get => _selectedSourceType;
            set
            {
                if (_selectedSourceType == value) return;
                _selectedSourceType = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(EpgEffectiveUrl));
            }
        }

        /// <summary>
        /// The editor fields from here on are loaded from the selected profile and sent to the
        /// profile service only by the save commands; none of them save on change.
        /// </summary>
        private string _profileName = "";
        public string ProfileName
        {
            get => _profileName;
            set
            {
                if (_profileName == value) return;
                _profileName = value;
                OnPropertyChanged();
            }
        }

        private string _m3uUrl = "";
        /// <summary>
        /// Also re-announces EpgEffectiveUrl, because the automatic guide address is derived from
        /// this URL.
        /// </summary>
        public string M3UUrl
        {
            get => _m3uUrl;
            set
            {
                if (_m3uUrl == value) return;
                _m3uUrl = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(EpgEffectiveUrl));
            }
        }

        private string _m3uFilePath = "";
        public string M3UFilePath
        {
            get => _m3uFilePath;
            set
            {
                if (_m3uFilePath == value) return;
                _m3uFilePath = value;
                OnPropertyChanged();
            }
        }

        private string _xtreamServer = "";
        public string XtreamServer
        {
            get => _xtreamServer;
            set
            {
                if (_xtreamServer == value) return;
                _xtreamServer = value;
                OnPropertyChanged();
            }
        }

        private string _xtreamUser = "";
        public string XtreamUser
        {
            get => _xtreamUser;
            set
            {
                if (_xtreamUser == value) return;
                _xtreamUser = value;
                OnPropertyChanged();
            }
        }

        private string _xtreamPass = "";
        public string XtreamPass
        {
            get => _xtreamPass;
            set
            {
                if (_xtreamPass == value) return;
                _xtreamPass = value;
                OnPropertyChanged();
            }
        }

        private string _stalkerPortal = "";
        public string StalkerPortal
        {
            get => _stalkerPortal;
            set
            {
                if (_stalkerPortal == value) return;
                _stalkerPortal = value;
                OnPropertyChanged();
            }
        }

        private string _macAddress = "";
        public string MacAddress
        {
            get => _macAddress;
            set
            {
                if (_macAddress == value) return;
                _macAddress = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Lists every PlayerStartupMode in Enum.GetValues order, which is by underlying value; its
        /// first entry is the default startup mode used by the constructor and by loading.
        /// </summary>
        public ObservableCollection<PlayerStartupMode> StartupModes { get; } =
            new ObservableCollection<PlayerStartupMode>(Enum.GetValues(typeof(PlayerStartupMode)).Cast<PlayerStartupMode>());

        private PlayerStartupMode _startupMode;
        public PlayerStartupMode StartupMode
        {
            get => _startupMode;
            set
            {
                if (_startupMode.Equals(value)) return;
                _startupMode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Clamped to 0..100 before comparing, so 150 stores 100 and -5 stores 0; like the other
        /// player fields it is saved only through SavePlayerSettingsCommand.
        /// </summary>
        private int _defaultVolume = 80;
        public int DefaultVolume
        {
            get => _defaultVolume;
            set
            {
                var v = Math.Max(0, Math.Min(100, value));
                if (_defaultVolume == v) return;
                _defaultVolume = v;
                OnPropertyChanged();
            }
        }

        private bool _autoPlay;
        public bool AutoPlay
        {
            get => _autoPlay;
            set
            {
                if (_autoPlay == value) return;
                _autoPlay = value;
                OnPropertyChanged();
            }
        }

        public ICommand SavePlayerSettingsCommand { get; }

        public ICommand RefreshProfilesCommand { get; }
        public ICommand AddProfileCommand { get; }
        public ICommand ActivateProfileCommand { get; }
        public ICommand DeleteProfileCommand { get; }
        public ICommand SaveProfileNameCommand { get; }
        public ICommand SaveSourceCommand { get; }
        public ICommand ClearSourceCommand { get; }

        /// <summary>
        /// Raised after a profile is made active, the list reloaded and the dialogs closed.
        /// </summary>
        public event Action ActiveProfileChanged;

        /// <summary>
        /// Single status line written by loads, saves and profile commands; each new message
        /// replaces the previous one.
        /// </summary>
        private string _status = "Ready.";
        public string Status
        {
            get => _status;
            private set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged();
            }
        }

        public ICommand SetDarkCommand { get; }
        public ICommand SetLightCommand { get; }

        private bool _epgAutoFromPanel = true;
        /// <summary>
        /// Held only in a field; SaveAppSettingsAsync copies it into the working settings at save
        /// time. Changing it re-announces EpgEffectiveUrl, since automatic mode decides whether an
        /// address is derived.
        /// </summary>
        public bool EpgAutoFromPanel
        {
            get => _epgAutoFromPanel;
            set
            {
                if (_epgAutoFromPanel == value) return;
                _epgAutoFromPanel = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(EpgEffectiveUrl));
                if (_isLoading) return;
                _ = SaveAppSettingsAsync();
            }
        }

        private bool _epgUseFromM3UHeader = true;
        /// <summary>
        /// Has no part in EpgEffectiveUrl; TestEpgAsync checks it only when no effective URL
        /// exists.
        /// </summary>
        public bool EpgUseFromM3UHeader
        {
            get => _epgUseFromM3UHeader;
            set
            {
                if (_epgUseFromM3UHeader == value) return;
                _epgUseFromM3UHeader = value;
                OnPropertyChanged();
                if (_isLoading) return;
                _ = SaveAppSettingsAsync();
            }
        }

        private string _epgCustomUrl = "";
        /// <summary>
        /// Null is kept as empty; a non-blank value takes priority over the automatic address in
        /// ComputeEffectiveEpgUrl.
        /// </summary>
        public string EpgCustomUrl
        {
            get => _epgCustomUrl;
            set
            {
                var v = value ?? "";
                if (_epgCustomUrl == v) return;
                _epgCustomUrl = v;
                OnPropertyChanged();
                OnPropertyChanged(nameof(EpgEffectiveUrl));
                if (_isLoading) return;
                _ = SaveAppSettingsAsync();
            }
        }

        /// <summary>
        /// Recomputed on every read; the setters that feed it raise its change notice themselves.
        /// </summary>
        public string EpgEffectiveUrl => ComputeEffectiveEpgUrl();

        private string _epgStatus = "EPG: Ready.";
        public string EpgStatus
        {
            get => _epgStatus;
            private set
            {
                if (_epgStatus == value) return;
                _epgStatus = value;
                OnPropertyChanged();
            }
        }

        private string _epgError = "";
        public string EpgError
        {
            get => _epgError;
            private set
            {
                if (_epgError == value) return;
                _epgError = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Written only by RefreshEpgAsync.
        /// </summary>
        private string _epgLastUpdatedText = "";
        public string EpgLastUpdatedText
        {
            get => _epgLastUpdatedText;
            private set
            {
                if (_epgLastUpdatedText == value) return;
                _epgLastUpdatedText = value;
                OnPropertyChanged();
            }
        }

        public ICommand TestEpgCommand { get; }
        public ICommand RefreshEpgCommand { get; }

        /// <summary>
        /// Both services are required. All commands are assigned first; then LoadAsync and
        /// LoadProfilesAsync are started without awaiting and run side by side, each reporting
        /// failure through Status instead of throwing.
        /// </summary>
        public SettingsViewModel(ISettingsService settingsService, IProfileService profileService)
        {
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));

            OpenGeneralModalCommand = new RelayCommand(() =>
            {
                CloseAllModals();
                IsGeneralModalOpen = true;
            });

            OpenTmdbModalCommand = new RelayCommand(() =>
            {
                CloseAllModals();
                IsTmdbModalOpen = true;
            });

            OpenUserModalCommand = new RelayCommand(() =>
            {
                CloseAllModals();
                IsUserModalOpen = true;
            });

            OpenEpgModalCommand = new RelayCommand(() =>
            {
                CloseAllModals();
                IsEpgModalOpen = true;
            });

            CloseSettingsModalsCommand = new RelayCommand(() =>
            {
                CloseAllModals();
            });

            // Matches the fallback used when loading player settings that have no stored startup
            // mode.
            if (StartupModes.Count > 0) _startupMode = StartupModes[0];

            // These go through the Theme setter, so they apply and save like any direct theme
            // change.
            SetDarkCommand = new RelayCommand(() => Theme = ThemeMode.Dark);
            SetLightCommand = new RelayCommand(() => Theme = ThemeMode.Light);

            RefreshProfilesCommand = new RelayCommand(() => _ = LoadProfilesAsync());
            AddProfileCommand = new RelayCommand(() => _ = AddProfileAsync());
            ActivateProfileCommand = new RelayCommand(() => _ = ActivateSelectedAsync());
            DeleteProfileCommand = new RelayCommand(() => _ = DeleteSelectedAsync());
            SaveProfileNameCommand = new RelayCommand(() => _ = SaveProfileNameAsync());
            SaveSourceCommand = new RelayCommand(() => _ = SaveSourceAsync());
            ClearSourceCommand = new RelayCommand(() => _ = ClearSourceAsync());

            SavePlayerSettingsCommand = new RelayCommand(() => _ = SavePlayerSettingsAsync());

            TestEpgCommand = new RelayCommand(() => _ = TestEpgAsync());
            RefreshEpgCommand = new RelayCommand(() => _ = RefreshEpgAsync());

            // The options must exist before loading, because LoadAsync picks the selected accents
            // from these lists.
            BuildAccentOptions();
            _ = LoadAsync();
            _ = LoadProfilesAsync();
        }

        /// <summary>
        /// Adds eight colours, then fills the sidebar list with the very same option objects.
        /// </summary>
        private void BuildAccentOptions()
        {
            AccentOptions.Clear();
            AccentOptions.Add(new AccentOption("Blue", AccentColor.Blue));
            AccentOptions.Add(new AccentOption("Light Blue", AccentColor.LightBlue));
            AccentOptions.Add(new AccentOption("Green", AccentColor.Green));
            AccentOptions.Add(new AccentOption("Light Green", AccentColor.LightGreen));
            AccentOptions.Add(new AccentOption("Purple", AccentColor.Purple));
            AccentOptions.Add(new AccentOption("Yellow", AccentColor.Yellow));
            AccentOptions.Add(new AccentOption("Red", AccentColor.Red));
            AccentOptions.Add(new AccentOption("Pink", AccentColor.Pink));

            SidebarAccentOptions.Clear();
            foreach (var a in AccentOptions) SidebarAccentOptions.Add(a);
        }

        private async Task LoadAsync()
        {
            // The flag stays raised across the await, so changes made through the guarded setters
            // before loading finishes are shown but not saved.
            _isLoading = true;
            try
            {
                var s = await _settingsService.LoadAppSettingsAsync();
                // A null result falls back to default settings rather than failing.
                _appSettings = s ?? new AppSettings();

                // Appearance is applied directly here because the setters skip theme work while
                // loading.
                ThemeManager.ApplyTheme(_appSettings.Theme);
                ThemeManager.ApplyAccent(_appSettings.Accent);
                ThemeManager.ApplySidebarAccent(_appSettings.SidebarAccent);
                ThemeManager.ApplyBumPlayerThemeSeed(_appSettings.ColorThemeId);

                // Theme reads _appSettings, whose instance just changed without going through the
                // setter.
                OnPropertyChanged(nameof(Theme));

                // Matched by colour value; if no option has the stored colour, the selection
                // becomes null and nothing more is applied from it.
                SelectedAccent = AccentOptions.FirstOrDefault(x => x.Value == _appSettings.Accent);
                SelectedSidebarAccent = SidebarAccentOptions.FirstOrDefault(x => x.Value == _appSettings.SidebarAccent);

                // Tmdb may be null in loaded settings; each value then falls back to its default.
                TmdbEnabled = _appSettings.Tmdb?.Enabled ?? false;
                TmdbLanguage = string.IsNullOrWhiteSpace(_appSettings.Tmdb?.Language) ? "en-US" : _appSettings.Tmdb.Language;
                TmdbApiKey = _appSettings.Tmdb?.ApiKey ?? "";

                // Read by name with the current field as fallback, so a null stored value keeps
                // the defaults of true, true and empty.
                EpgAutoFromPanel = ReadSetting(_appSettings, "EpgAutoFromPanel", EpgAutoFromPanel);
                EpgUseFromM3UHeader = ReadSetting(_appSettings, "EpgUseFromM3UHeader", EpgUseFromM3UHeader);
                EpgCustomUrl = ReadSetting(_appSettings, "EpgCustomUrl", EpgCustomUrl);

                LoadPlayerSettingsFromAppSettings();
                Status = $"Theme: {_appSettings.Theme} | Accent: {_appSettings.Accent} | Sidebar: {_appSettings.SidebarAccent}";
            }
            catch (Exception ex)
            {
                Status = "Failed to load AppSettings: " + ex.Message;
            }
            finally
            {
                // Reset even after a failure so that later edits save again; all dialogs are
                // closed once loading ends.
                _isLoading = false;
                CloseAllModals();
            }
        }

        /// <summary>
        /// Every property change saves the fields this view model edits over the stored settings.
        /// The three guide values are copied into _appSettings here because their setters only
        /// hold them in fields. Saves are fire-and-forget, so quick successive changes can overlap.
        /// </summary>
        private async Task SaveAppSettingsAsync()
        {
            try
            {
                WriteSetting(_appSettings, "EpgAutoFromPanel", EpgAutoFromPanel);
                WriteSetting(_appSettings, "EpgUseFromM3UHeader", EpgUseFromM3UHeader);
                WriteSetting(_appSettings, "EpgCustomUrl", EpgCustomUrl);

                // The merge reloads the stored settings first, so this is two service calls, and
                // the merged object becomes _appSettings.
                await _settingsService.SaveAppSettingsAsync(await MergeIntoStoredAsync());
                Status = $"Saved. Theme: {_appSettings.Theme} | Accent: {_appSettings.Accent} | Sidebar: {_appSettings.SidebarAccent}";
            }
            catch (Exception ex)
            {
                Status = "Failed to save AppSettings: " + ex.Message;
            }
        }

        /// <summary>
        /// Clears the list before awaiting the service, so the view shows no profiles while the
        /// request runs and stays empty if it fails.
        /// </summary>
        private async Task LoadProfilesAsync()
        {
            try
            {
                Profiles.Clear();

                // True sorts before false, so active profiles come first, then by name: inactive
                // B, active C and inactive A become C, A, B.
                var list = (await _profileService.GetProfilesAsync())
                           .OrderByDescending(x => x.IsActive)
                           .ThenBy(x => x.Name);

                foreach (var p in list)
                    Profiles.Add(p);

                // An existing selection is left untouched; only with nothing selected is the first
                // profile chosen, which is the active one if any, and that also loads it into the
                // editor.
                if (SelectedProfile == null)
                    SelectedProfile = Profiles.FirstOrDefault();

                Status = $"Profiles: {Profiles.Count} | Theme: {_appSettings.Theme} | Accent: {_appSettings.Accent}";
            }
            catch (Exception ex)
            {
                Status = "Failed to load profiles: " + ex.Message;
            }
        }

        private async Task AddProfileAsync()
        {
            try
            {
                // The name follows the count before creation: with 2 profiles listed the new one
                // is "User 3".
                var name = $"User {Profiles.Count + 1}";
                var created = await _profileService.CreateProfileAsync(name);

                await LoadProfilesAsync();
                // Reselected by Id after the reload so the editor shows the new profile.
                SelectedProfile = Profiles.FirstOrDefault(x => x.Id == created.Id);

                Status = "Created user: " + name;
            }
            catch (Exception ex)
            {
                Status = "Failed to create user: " + ex.Message;
            }
        }

        private async Task ActivateSelectedAsync()
        {
            if (SelectedProfile == null)
            {
                Status = "Select a playlist first.";
                return;
            }

            try
            {
                // The Id is kept so that after the reload the matching profile can be reselected,
                // which also refreshes the editor.
                var id = SelectedProfile.Id;
                await _profileService.SetActiveProfileAsync(id);

                await LoadProfilesAsync();

                SelectedProfile = Profiles.FirstOrDefault(x => x.Id == id);
                Status = "Active playlist: " + (SelectedProfile?.Name ?? "Playlist");

                // Dialogs are closed and listeners told only after the reload, so they see the
                // updated list.
                CloseAllModals();
                ActiveProfileChanged?.Invoke();

            }
            catch (Exception ex)
            {
                Status = "Failed to open playlist: " + ex.Message;
            }
        }

        private async Task DeleteSelectedAsync()
        {
            if (SelectedProfile == null)
            {
                Status = "Select a user first.";
                return;
            }

            try
            {
                var id = SelectedProfile.Id;
                await _profileService.DeleteProfileAsync(id);

                // Clearing the selection first empties the editor and lets LoadProfilesAsync pick
                // the first remaining profile.
                SelectedProfile = null;

                await LoadProfilesAsync();
                Status = "User deleted.";
            }
            catch (Exception ex)
            {
                Status = "Failed to delete user: " + ex.Message;
            }
        }

        private async Task SaveProfileNameAsync()
        {
            if (SelectedProfile == null)
            {
                Status = "Select a user first.";
                return;
            }

            try
            {
                // Names are trimmed, and blank names are rejected before any service call.
                var newName = (ProfileName ?? "").Trim();
                if (string.IsNullOrWhiteSpace(newName))
                {
                    Status = "Name cannot be empty.";
                    return;
                }

                await _profileService.RenameProfileAsync(SelectedProfile.Id, newName);
                await LoadProfilesAsync();
                Status = "User renamed.";
            }
            catch (Exception ex)
            {
                Status = "Failed to rename user: " + ex.Message;
            }
        }

        private async Task SaveSourceAsync()
        {
            if (SelectedProfile == null)
            {
                Status = "Select a user first.";
                return;
            }

            try
            {
                // All fields are sent, whatever source type is chosen. Blank fields become null
                // and the rest are trimmed, except the password, which is kept exactly as typed.
                var src = new ProfilePlaylistSource
                {
                    SourceType = SelectedSourceType,

                    M3U_Url = string.IsNullOrWhiteSpace(M3UUrl) ? null : M3UUrl.Trim(),
                    M3U_FilePath = string.IsNullOrWhiteSpace(M3UFilePath) ? null : M3UFilePath.Trim(),

                    XtreamServer = string.IsNullOrWhiteSpace(XtreamServer) ? null : XtreamServer.Trim(),
                    XtreamUsername = string.IsNullOrWhiteSpace(XtreamUser) ? null : XtreamUser.Trim(),
                    XtreamPassword = string.IsNullOrWhiteSpace(XtreamPass) ? null : XtreamPass,

                    StalkerPortalUrl = string.IsNullOrWhiteSpace(StalkerPortal) ? null : StalkerPortal.Trim(),
                    MacAddress = string.IsNullOrWhiteSpace(MacAddress) ? null : MacAddress.Trim()
                };

                await _profileService.SetPlaylistSourceAsync(SelectedProfile.Id, src);

                await LoadProfilesAsync();
                Status = "Playlist source saved for selected user.";
                // Re-announced after the save so the view reads the guide URL again.
                OnPropertyChanged(nameof(EpgEffectiveUrl));
            }
            catch (Exception ex)
            {
                Status = "Failed to save source: " + ex.Message;
            }
        }

        private async Task ClearSourceAsync()
        {
            if (SelectedProfile == null)
            {
                Status = "Select a user first.";
                return;
            }

            try
            {
                await _profileService.ClearPlaylistSourceAsync(SelectedProfile.Id);

                await LoadProfilesAsync();
                Status = "Source cleared for selected user.";
                OnPropertyChanged(nameof(EpgEffectiveUrl));
            }
            catch (Exception ex)
            {
                Status = "Failed to clear source: " + ex.Message;
            }
        }

        /// <summary>
        /// Copies the selected profile into the editor; with no profile, or a profile without a
        /// playlist source, every field is reset to empty and the type to None. Each assignment
        /// goes through its setter, so changes are announced and M3UUrl refreshes the guide URL.
        /// </summary>
        private void LoadSelectedProfileToEditor()
        {
            if (SelectedProfile == null)
            {
                ProfileName = "";

                SelectedSourceType = PlaylistSourceType.None;

                M3UUrl = "";
                M3UFilePath = "";

                XtreamServer = "";
                XtreamUser = "";
                XtreamPass = "";

                StalkerPortal = "";
                MacAddress = "";
                return;
            }

            ProfileName = SelectedProfile.Name;

            var src = SelectedProfile.PlaylistSource;
            if (src == null)
            {
                SelectedSourceType = PlaylistSourceType.None;

                M3UUrl = "";
                M3UFilePath = "";

                XtreamServer = "";
                XtreamUser = "";
                XtreamPass = "";

                StalkerPortal = "";
                MacAddress = "";
                return;
            }

            SelectedSourceType = src.SourceType;

            // Null source fields are shown as empty text.
            M3UUrl = src.M3U_Url ?? "";
            M3UFilePath = src.M3U_FilePath ?? "";

            XtreamServer = src.XtreamServer ?? "";
            XtreamUser = src.XtreamUsername ?? "";
            XtreamPass = src.XtreamPassword ?? "";

            StalkerPortal = src.StalkerPortalUrl ?? "";
            MacAddress = src.MacAddress ?? "";
        }

        /// <summary>
        /// Top-level properties are read first with fixed fallbacks: off, 80 and the first startup
        /// mode. If the settings expose a Player object, its values then override them, and its
        /// PlayerStartupMode is read last, so it wins over StartupMode when both exist. Any
        /// exception stops the reads and keeps the values set so far.
        /// </summary>
        private void LoadPlayerSettingsFromAppSettings()
        {
            try
            {
                AutoPlay = ReadSetting(_appSettings, "AutoPlay", false);
                // Goes through the clamping setter, so a stored 120 is shown as 100.
                DefaultVolume = ReadSetting(_appSettings, "DefaultVolume", 80);

                var defaultStartup = (StartupModes.Count > 0) ? StartupModes[0] : default(PlayerStartupMode);
                StartupMode = ReadSetting(_appSettings, "PlayerStartupMode", defaultStartup);

                var player = GetPropertyValue(_appSettings, "Player");
                if (player != null)
                {
                    AutoPlay = ReadSetting(player, "AutoPlay", AutoPlay);
                    DefaultVolume = ReadSetting(player, "DefaultVolume", DefaultVolume);
                    StartupMode = ReadSetting(player, "StartupMode", StartupMode);
                    StartupMode = ReadSetting(player, "PlayerStartupMode", StartupMode);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the values by name both at the top level and on a Player object if one exists;
        /// WriteSetting skips names that are absent or read-only, so only matching properties
        /// change.
        /// </summary>
        private async Task SavePlayerSettingsAsync()
        {
            try
            {
                WriteSetting(_appSettings, "AutoPlay", AutoPlay);
                WriteSetting(_appSettings, "DefaultVolume", DefaultVolume);
                WriteSetting(_appSettings, "PlayerStartupMode", StartupMode);

                var player = GetPropertyValue(_appSettings, "Player");
                if (player != null)
                {
                    WriteSetting(player, "AutoPlay", AutoPlay);
                    WriteSetting(player, "DefaultVolume", DefaultVolume);
                    WriteSetting(player, "StartupMode", StartupMode);
                    WriteSetting(player, "PlayerStartupMode", StartupMode);
                }

                // Uses the same reload-and-merge as the other settings save, so theme, accent,
                // TMDB and guide values are stored here too.
                await _settingsService.SaveAppSettingsAsync(await MergeIntoStoredAsync());
                Status = $"Saved player. Startup: {StartupMode} | Volume: {DefaultVolume} | Autoplay: {AutoPlay}";
            }
            catch (Exception ex)
            {
                Status = "Failed to save player settings: " + ex.Message;
            }
        }

        /// <summary>
        /// Starts from the stored settings, so what the other settings sections saved (PIN,
        /// categories, playback) is kept, and carries over only the fields this view model edits.
        /// </summary>
        private async Task<AppSettings> MergeIntoStoredAsync()
        {
            var stored = await _settingsService.LoadAppSettingsAsync() ?? new AppSettings();
            stored.Theme = _appSettings.Theme;
            stored.Accent = _appSettings.Accent;
            stored.SidebarAccent = _appSettings.SidebarAccent;
            stored.Tmdb = _appSettings.Tmdb;
            stored.EpgAutoFromPanel = _appSettings.EpgAutoFromPanel;
            stored.EpgUseFromM3UHeader = _appSettings.EpgUseFromM3UHeader;
            stored.EpgCustomUrl = _appSettings.EpgCustomUrl;
            stored.AutoPlay = _appSettings.AutoPlay;
            stored.DefaultVolume = _appSettings.DefaultVolume;
            stored.PlayerStartupMode = _appSettings.PlayerStartupMode;
            // The merged object replaces the working copy, so later setter edits apply to it and
            // the next save starts from it.
            return _appSettings = stored;
        }

        /// <summary>
        /// Priority: a non-blank custom URL, else (with automatic mode on) an XMLTV address built
        /// from an M3U URL that contains get.php, else empty. The header option plays no part here.
        /// </summary>
        private string ComputeEffectiveEpgUrl()
        {
            var custom = (EpgCustomUrl ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(custom)) return custom;

            if (EpgAutoFromPanel)
            {
                var raw = (M3UUrl ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(raw) &&
                    raw.IndexOf("get.php", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        if (Uri.TryCreate(raw, UriKind.Absolute, out var u))
                        {
                            var baseUrl = u.GetLeftPart(UriPartial.Authority);
                            // The path's get.php becomes xmltv.php, ignoring case, on the scheme,
                            // host and port kept by GetLeftPart.
                            var path = u.AbsolutePath.Replace("get.php", "xmltv.php", StringComparison.OrdinalIgnoreCase);

                            var query = u.Query ?? "";
                            // Only username= and password= pairs are kept, in their original
                            // order: a query of username=a&password=b&type=m3u_plus gives
                            // username=a&password=b. With neither present, no query is appended.
                            var keep = new[] { "username=", "password=" };
                            var parts = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                                             .Where(p => keep.Any(k => p.StartsWith(k, StringComparison.OrdinalIgnoreCase)));
                            var qs = string.Join("&", parts);

                            return string.IsNullOrWhiteSpace(qs) ? (baseUrl + path) : (baseUrl + path + "?" + qs);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Also reached when the URL is not absolute or building the address throws.
            return "";
        }

        /// <summary>
        /// Falls back to the playlist header only when there is no effective URL and the header
        /// option is on. The whole response is downloaded as text with a 12-second timeout and is
        /// taken as XMLTV if it contains "&lt;tv" anywhere, ignoring case; a failure sets a short
        /// status and puts the exception message in EpgError.
        /// </summary>
        private async Task TestEpgAsync()
        {
            // Earlier error text is cleared before each attempt.
            EpgError = "";
            var url = EpgEffectiveUrl;

            if (string.IsNullOrWhiteSpace(url) && EpgUseFromM3UHeader)
            {
                var fromHeader = await TryReadEpgUrlFromM3UHeaderAsync();
                if (!string.IsNullOrWhiteSpace(fromHeader)) url = fromHeader;
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                EpgStatus = "EPG: No URL (set Custom, enable Auto, or read from M3U header).";
                return;
            }

            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(12) };
                var content = await http.GetStringAsync(url);

                if (content.IndexOf("<tv", StringComparison.OrdinalIgnoreCase) >= 0)
                    EpgStatus = "EPG: OK (XMLTV detected).";
                else
                    EpgStatus = "EPG: Downloaded but XMLTV not detected.";
            }
            catch (Exception ex)
            {
                EpgStatus = "EPG: Error.";
                EpgError = ex.Message;
            }
        }

        /// <summary>
        /// The timestamp is written after the test whatever its outcome, in local time as
        /// year-month-day and 24-hour hour:minute.
        /// </summary>
        private async Task RefreshEpgAsync()
        {
            await TestEpgAsync();
            EpgLastUpdatedText = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>
        /// Streams the playlist at M3UUrl and reads at most 30 lines, stopping at end of stream, at
        /// the first line not starting with "#", or at the first #EXTM3U line. Returns empty on any
        /// failure or when that line has no guide attribute.
        /// </summary>
        private async Task<string> TryReadEpgUrlFromM3UHeaderAsync()
        {
            try
            {
                var raw = (M3UUrl ?? "").Trim();
                if (string.IsNullOrWhiteSpace(raw)) return "";

                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(12) };
                using var stream = await http.GetStreamAsync(raw);
                using var reader = new System.IO.StreamReader(stream);

                for (int i = 0; i < 30; i++)
                {
                    var line = await reader.ReadLineAsync();
                    if (line == null) break;

                    if (line.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
                    {
                        // x-tvg-url is tried before url-tvg, and the first match on the header
                        // line is used.
                        int idx = line.IndexOf("x-tvg-url=", StringComparison.OrdinalIgnoreCase);
                        if (idx < 0) idx = line.IndexOf("url-tvg=", StringComparison.OrdinalIgnoreCase);
                        if (idx < 0) break;

                        var part = line.Substring(idx);
                        var q = part.IndexOf('=');
                        if (q < 0) break;

                        // Worked case: for x-tvg-url="abc" tvg-shift=0 the text after "=" is "abc"
                        // tvg-shift=0. Trimming quotes removes only the leading one, since the
                        // text ends in 0. Cutting at the first space leaves abc" and the final
                        // trim gives abc.
                        var url = part.Substring(q + 1).Trim();
                        if (url.StartsWith("\"")) url = url.Trim('"');

                        var endSp = url.IndexOf(' ');
                        // Unquoted values end at the first space; a value with no space is kept
                        // whole.
                        if (endSp > 0) url = url.Substring(0, endSp);

                        return url.Trim().Trim('"');
                    }

                    // Other lines starting with "#" are passed over, while a blank line or any
                    // other line ends the search.
                    if (!line.StartsWith("#")) break;
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Looks up a public instance property by name and returns null when there is no such
        /// property.
        /// </summary>
        private static object GetPropertyValue(object obj, string propName)
        {
            var p = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
            return p?.GetValue(obj);
        }

        /// <summary>
        /// Returns fallback when the property is missing or its value is null. For enum targets a
        /// string is parsed ignoring case, an int is converted by value and a value already of type
        /// T is returned; anything else, or a failed parse, yields fallback. Other targets are cast
        /// directly or converted with Convert.ChangeType, so a stored long 75 read as int gives 75,
        /// while text that cannot be converted gives fallback.
        /// </summary>
        private static T ReadSetting<T>(object obj, string propName, T fallback)
        {
            var p = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
            if (p == null) return fallback;

            var val = p.GetValue(obj);
            if (val == null) return fallback;

            if (typeof(T).IsEnum)
            {
                try
                {
                    if (val is string s)
                    {
                        if (Enum.TryParse(typeof(T), s, ignoreCase: true, out var parsed))
                            return (T)parsed;
                    }
                    else if (val is int i)
                    {
                        return (T)Enum.ToObject(typeof(T), i);
                    }
                    else if (val is T t)
                    {
                        return t;
                    }
                }
                catch { return fallback; }
                return fallback;
            }

            if (val is T cast) return cast;

            try { return (T)Convert.ChangeType(val, typeof(T)); }
            catch { return fallback; }
        }

        /// <summary>
        /// Skips missing or read-only properties. Null is passed straight to SetValue, and a value
        /// whose type fits the property is set as is. Otherwise Convert.ChangeType converts it, so
        /// an int volume of 80 written to a double property becomes 80.0. Any failure is swallowed,
        /// leaving the property unchanged.
        /// </summary>
        private static void WriteSetting<T>(object obj, string propName, T value)
        {
            var p = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
            if (p == null || !p.CanWrite) return;

            try
            {
                if (value == null) { p.SetValue(obj, null); return; }

                if (p.PropertyType.IsEnum && p.PropertyType.IsAssignableFrom(value.GetType()))
                { p.SetValue(obj, value); return; }

                if (p.PropertyType.IsAssignableFrom(value.GetType()))
                { p.SetValue(obj, value); return; }

                var converted = Convert.ChangeType(value, p.PropertyType);
                p.SetValue(obj, converted);
            }
            catch
            {
            }
        }
    }
}
