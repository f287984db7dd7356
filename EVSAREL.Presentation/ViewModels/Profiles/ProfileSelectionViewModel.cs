/*
 * Lists user profiles for selection and reports the outcome through two events. ProfileSelected
 * fires when the chosen profile has a playlist source, and PlaylistSetupRequired receives the
 * profile when it has none. Loading starts from the constructor. When the service returns no
 * profiles, a first profile is created, made active and handed straight to one of those events
 * instead of being listed. Selection marks the profile active in the service and then updates
 * IsActive on the listed items, and failures end up in Status instead of propagating.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Profiles;
using EVSAREL.Presentation.ViewModels.Base;

namespace EVSAREL.Presentation.ViewModels.Profiles
{
    public sealed class ProfileSelectionViewModel : ViewModelBase
    {
        private readonly IProfileService _profileService;
        /// <summary>
        /// Reset in finally, so a failed load does not block later refreshes.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// Cleared at the start of every load. It stays empty when the first profile is
        /// auto-created, because that path returns before filling it.
        /// </summary>
        public ObservableCollection<UserProfile> Profiles { get; }
            = new ObservableCollection<UserProfile>();

        private string _status = "";
        public string Status
        {
            get => _status;
            private set
            {
                if (_status == value)
                    return;
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public ICommand RefreshCommand { get; }
        public ICommand SelectProfileCommand { get; }

        public event Action ProfileSelected;
        public event Action<UserProfile> PlaylistSetupRequired;

        public ProfileSelectionViewModel(IProfileService profileService)
        {
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));

            // The returned task is discarded; LoadAsync catches its own exceptions into Status.
            RefreshCommand = new RelayCommand(() => LoadAsync());
            // Enabled only for a non-null UserProfile parameter; SelectAsync likewise reports its
            // errors in Status.
            SelectProfileCommand = new RelayCommand<UserProfile>(p => SelectAsync(p), p => p != null);

            _ = LoadAsync();
        }

        public async Task LoadAsync()
        {
            // A load requested while one is running is ignored; that one lists the profiles, and
            // a first profile is created only once.
            if (_isLoading) return;
            _isLoading = true;
            try
            {
                Profiles.Clear();

                var profiles = (await _profileService.GetProfilesAsync()).ToList();

                // Empty profile table -> create one so playlist setup can attach to a real profile.
                if (profiles.Count == 0)
                {
                    Status = "Creating first user profile...";
                    var created = await _profileService.CreateProfileAsync("User 1");
                    await _profileService.SetActiveProfileAsync(created.Id);
                    profiles = (await _profileService.GetProfilesAsync()).ToList();
                    // Re-reads the new profile after activation, falling back to the created
                    // object if the list lacks it, so the playlist check sees the stored state.
                    var fresh = profiles.FirstOrDefault(x => x.Id == created.Id) ?? created;

                    if (fresh.PlaylistSource == null)
                    {
                        Status = "Active profile: " + fresh.Name + ". Playlist setup required.";
                        PlaylistSetupRequired?.Invoke(fresh);
                    }
                    else
                    {
                        Status = "Active profile: " + fresh.Name;
                        ProfileSelected?.Invoke();
                    }

                    return;
                }

                // Because true sorts above false in descending order, the active profile comes
                // first, then the rest by name.
                foreach (var profile in profiles.OrderByDescending(x => x.IsActive).ThenBy(x => x.Name))
                    Profiles.Add(profile);

                Status = "Select a user profile to continue.";
            }
            catch (Exception ex)
            {
                Status = "Failed to load profiles: " + ex.Message;
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// The service is updated before the local IsActive flags, so if that call throws, the
        /// listed items keep their old flags.
        /// </summary>
        private async Task SelectAsync(UserProfile profile)
        {
            try
            {
                await _profileService.SetActiveProfileAsync(profile.Id);

                foreach (var item in Profiles)
                    item.IsActive = item.Id == profile.Id;

                // Without a playlist source the profile is active but can't be used yet. The
                // caller receives it to start setup, and ProfileSelected is not raised.
                if (profile.PlaylistSource == null)
                {
                    Status = "Active profile: " + profile.Name + ". Playlist setup required.";
                    PlaylistSetupRequired?.Invoke(profile);
                    return;
                }

                Status = "Active profile: " + profile.Name;
                ProfileSelected?.Invoke();
            }
            catch (Exception ex)
            {
                Status = "Failed to set active profile: " + ex.Message;
            }
        }

        private sealed class RelayCommand : ICommand
        {
            private readonly Action _execute;
            public RelayCommand(Action execute) => _execute = execute;
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter) => _execute();
            public event EventHandler CanExecuteChanged;
        }

        /// <summary>
        /// CanExecute is false for a null or wrongly typed parameter, and Execute quietly ignores
        /// one too.
        /// </summary>
        private sealed class RelayCommand<T> : ICommand where T : class
        {
            private readonly Action<T> _execute;
            private readonly Func<T, bool> _canExecute;

            public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
            {
                _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                _canExecute = canExecute;
            }

            public bool CanExecute(object parameter)
                => parameter is T item && (_canExecute?.Invoke(item) ?? true);

            public void Execute(object parameter)
            {
                if (parameter is T item)
                    _execute(item);
            }
            public event EventHandler CanExecuteChanged;
        }
    }

    /// <summary>
    /// Pairs a profile with display values. Id and Name read through to the wrapped profile on each
    /// access, while Avatar and AccentColor are stored as given.
    /// </summary>
    public sealed class UserProfileUiModel
    {
        public UserProfile Profile { get; }
        public Guid Id => Profile.Id;
        public string Name => Profile.Name;
        public string Avatar { get; }
        public System.Windows.Media.Brush AccentColor { get; }

        public UserProfileUiModel(UserProfile profile, string avatar, System.Windows.Media.Brush color)
        {
            Profile = profile;
            Avatar = avatar;
            AccentColor = color;
        }
    }
}
