/*
 * Drives a step-numbered WPF login and setup wizard. New users enter email, accept terms, set and
 * confirm a PIN, then give a wallet address and private key. Returning users start at the PIN step
 * and decrypt the local wallet file. The constructor restores language and session fields from
 * ConfigurationService.Current and then starts an unawaited chain: a version probe, a subscription
 * pre-check for returning users, and three parallel connectivity probes. The view binds to the
 * IsStepN flags and moves forward through NextCommand. The wallet file is written with the cached
 * PIN only after a relayer micro-transfer succeeds, and final login checks the subscription, saves
 * the config, tags the Sentry scope and raises RequestClose.
 */
using Sentry;
using ObtaZo.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PolymarketSigner;

namespace ObtaZo.ViewModels
{
    /// <summary>
    /// INotifyPropertyChanged is implemented by hand. Each setter raises its own name plus every
    /// derived property that reads it, such as the step flags, CanLogin or the strength label. A
    /// new computed property must be added to the matching setter or to NotifyAllSteps, or the view
    /// will not refresh it.
    /// </summary>
    public class LoginViewModel : INotifyPropertyChanged
    {
        // Set once in the constructor — never changes. True when wallet.dat does not exist.
        private readonly bool _isNewUser;

        // API Keys.
        private string _apiKey;
        /// <summary>
        /// Visibility flags like this one only switch the view between masked and plain display;
        /// the toggle commands set in the constructor flip them.
        /// </summary>
        private bool _isApiKeyVisible;
        private string _apiSecret;
        private bool _isApiSecretVisible;
        private string _passphrase;
        private bool _isPassphraseVisible;

        // Wallet address (step 4).
        private string _walletAddress;

        /// <summary>
        /// Holds the key as typed or as loaded. It is replaced by its normalized form after a PIN
        /// unlock or in step 5, before it is stored in the configuration.
        /// </summary>
        private string _privateKey;
        private bool _isPrivateKeyVisible;

        // Version and subscription check properties
        private bool _isUpdateRequired;
        /// <summary>
        /// While true, every IsStepN flag and IsNavVisible evaluate false, so the view can show
        /// only the subscription screen. It is set by the startup pre-check or by the final login
        /// check.
        /// </summary>
        private bool _isSubscriptionBlocked;
        /// <summary>
        /// These three update fields are filled only when the version probe reports the build as
        /// outdated; the open-URL commands read them.
        /// </summary>
        private string _updateAvailableVersion;
        private string _updateWhatNewUrl;
        private string _updateDownloadUrl;

        /// <summary>
        /// ExecuteNext clears this at its start, so each message belongs to the last Next press or
        /// background check.
        /// </summary>
        private string _statusMessage;
        /// <summary>
        /// Set false while step 5 validates and saves, and set back to true on every failure path,
        /// so the user can correct the inputs.
        /// </summary>
        private bool _canEdit;
        private bool _isBusy;

        /// <summary>
        /// The three statuses keep the enum default until RunConnectivityChecksAsync sets them to
        /// Checking and then to the probe results.
        /// </summary>
        private ServiceStatus _clobStatus;
        private ServiceStatus _relayerStatus;
        private ServiceStatus _walletStatus;

        /// <summary>
        /// Holds values 1 to 5; see HeaderTitle and the IsStepN flags for what each value shows.
        /// </summary>
        private int _currentStep;

        /// <summary>
        /// Order matters here. _isNewUser is fixed first because the start step, the PIN branch and
        /// IsFirstVisibleStep all read it. Language is restored before any localized string is
        /// fetched, and the startup checks start last, once the fields they touch exist.
        /// </summary>
        public LoginViewModel()
        {
            // Determine if this is a brand-new setup or an existing account.
            _isNewUser = !WalletEncryptionService.WalletFileExists;

            // ExecuteNext is async void, so the command returns at its first await while the step
            // logic carries on.
            NextCommand = new RelayCommand(_ => ExecuteNext());
            BackCommand = new RelayCommand(_ => ExecuteBack());
            // Exit ends the whole application, not just this window.
            ExitCommand = new RelayCommand(_ => Application.Current.Shutdown());
            ResetCommand = new RelayCommand(_ => ResetCredentials());
            // The raw command parameter is passed through; ExecuteSetLanguage ignores anything
            // that is not a string naming a LanguageService.Languages value.
            SetLanguageCommand = new RelayCommand(p => ExecuteSetLanguage(p));
            TogglePrivateKeyVisibilityCommand = new RelayCommand(_ => IsPrivateKeyVisible = !IsPrivateKeyVisible);
            ToggleApiKeyVisibilityCommand = new RelayCommand(_ => IsApiKeyVisible = !IsApiKeyVisible);
            ToggleApiSecretVisibilityCommand = new RelayCommand(_ => IsApiSecretVisible = !IsApiSecretVisible);
            TogglePassphraseVisibilityCommand = new RelayCommand(_ => IsPassphraseVisible = !IsPassphraseVisible);

            OpenUpdateDownloadCommand    = new RelayCommand(_ => OpenUrl(UpdateDownloadUrl));
            OpenWhatNewCommand           = new RelayCommand(_ => OpenUrl(UpdateWhatNewUrl));
            OpenSubscriptionPageCommand  = new RelayCommand(_ => OpenSubscriptionPage());
            // Opens a fixed settings page in the default browser through OpenUrl.
            OpenGetKeysCommand            = new RelayCommand(_ => OpenUrl("https://polymarket.com/settings?tab=builder"));
            OpenGetPrivateKeyCommand      = new RelayCommand(_ => OpenUrl(PrivateKeyValidator.KeyExportUrl));

            // Restore persisted language choice
            if (ConfigurationService.Current != null &&
                !string.IsNullOrEmpty(ConfigurationService.Current.Language) &&
                Enum.TryParse<LanguageService.Languages>(ConfigurationService.Current.Language, out var storedLang))
            {
                // A stored value that is empty or does not parse leaves the current language
                // unchanged.
                LanguageService.SetLanguage(storedLang);
            }

            // Pre-populate fields from current session (so they are
            // visible even if the user navigates back via Back button).
            if (ConfigurationService.Current != null)
            {
                // These go through the property setters, so bound fields refresh; any value
                // missing from the config arrives as null.
                Email = ConfigurationService.Current.Email;
                ApiKey = ConfigurationService.Current.ApiKey;
                ApiSecret = ConfigurationService.Current.ApiSecret;
                Passphrase = ConfigurationService.Current.Passphrase;
                WalletAddress = ConfigurationService.Current.WalletAddress;
                PrivateKey = ConfigurationService.Current.PrivateKey;
            }
            // Editing starts enabled; only step 5 disables it while work is in flight.
            CanEdit = true;

            // 5-step wizard:
            //   New user:       1=Welcome 2=Terms 3=Setup PIN 4=Wallet 5=Private Key
            //   Returning user: 3=Unlock PIN -> login
            CurrentStep = _isNewUser ? 1 : 3;
            // Logs the start step, which is 1 for a new user and 3 for a returning one.
            Logger.Log($"[Login] IsNewUser={_isNewUser}  WalletExists={WalletEncryptionService.WalletFileExists}  StartStep={CurrentStep}");

            // The Task is not awaited, so the constructor returns at the first await inside the
            // checks. Because _isCheckingVersion starts true, every step flag stays false until
            // the checks clear it.
            RunStartupChecksAsync();
        }

        // -------------------------
        // UI State Properties
        // -------------------------

        public string Email
        {
            get => _email;
            set { _email = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Carries the PIN entered in step 3.
        /// For new users this is the first entry of a double-entry wizard.
        /// For returning users it is used to decrypt wallet.dat locally.
        /// </summary>
        public string Password
        {
            get => _password;
            // Internal setter so the view can push the PIN from its password box.
            internal set { _password = value ?? ""; OnPropertyChanged(); OnPropertyChanged(nameof(PasswordStrengthLabel)); OnPropertyChanged(nameof(PasswordStrengthColor)); }
        }

        /// <summary>
        /// Second PIN entry; it is compared with Password only for new users in step 3. A null from
        /// the view is stored as an empty string.
        /// </summary>
        public string ConfirmPassword
        {
            get => _confirmPassword;
            internal set { _confirmPassword = value ?? ""; OnPropertyChanged(); }
        }

        /// <summary>Human-readable strength label according to current PIN length.</summary>
        public string PasswordStrengthLabel
        {
            // Strength depends only on length. An 8-character PIN skips len < 6, hits len < 10 and
            // gets "Média". The labels are literals and are not fetched through LanguageService.
            get
            {
                int len = _password?.Length ?? 0;
                if (len == 0)  return "";
                if (len < 6)   return "Fraca";
                if (len < 10)  return "Média";
                if (len < 14)  return "Forte";
                return "Muito forte";
            }
        }

        /// <summary>Hex color for the strength indicator border (red -> amber -> green).</summary>
        public string PasswordStrengthColor
        {
            get
            {
                // Uses the same thresholds as PasswordStrengthLabel, so the two stay paired. A
                // 12-character PIN gets the third label and green. Changing one threshold means
                // changing both.
                int len = _password?.Length ?? 0;
                if (len == 0)  return "#666";
                if (len < 6)   return "#E53935"; // red
                if (len < 10)  return "#FB8C00"; // amber
                if (len < 14)  return "#43A047"; // green
                return "#1B5E20";                 // forest green
            }
        }

        public string ApiKey
        {
            get => _apiKey;
            set { _apiKey = value; OnPropertyChanged(); }
        }

        public bool IsApiKeyVisible
        {
            get => _isApiKeyVisible;
            set { _isApiKeyVisible = value; OnPropertyChanged(); }
        }

        public string ApiSecret
        {
            get => _apiSecret;
            set { _apiSecret = value; OnPropertyChanged(); }
        }

        public bool IsApiSecretVisible
        {
            get => _isApiSecretVisible;
            set { _isApiSecretVisible = value; OnPropertyChanged(); }
        }

        public string Passphrase
        {
            get => _passphrase;
            set { _passphrase = value; OnPropertyChanged(); }
        }

        public bool IsPassphraseVisible
        {
            get => _isPassphraseVisible;
            set { _isPassphraseVisible = value; OnPropertyChanged(); }
        }

        public string WalletAddress
        {
            get => _walletAddress;
            set { _walletAddress = value; OnPropertyChanged(); }
        }

        public string PrivateKey
        {
            get => _privateKey;
            set { _privateKey = value; OnPropertyChanged(); }
        }

        public bool IsPrivateKeyVisible
        {
            get => _isPrivateKeyVisible;
            set { _isPrivateKeyVisible = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Read from VersionCheckService on each access; no setter raises a change for it.
        /// </summary>
        public string CurrentVersion => VersionCheckService.CurrentVersion;

        /// <summary>
        /// The step flags and IsNavVisible read this value, so the setter re-raises them through
        /// NotifyAllSteps.
        /// </summary>
        public bool IsCheckingVersion
        {
            get => _isCheckingVersion;
            set
            {
                _isCheckingVersion = value;
                OnPropertyChanged();
                NotifyAllSteps();
            }
        }

        /// <summary>
        /// Set true only when the version is outdated. Nothing in this class clears it again, so
        /// the wizard stays hidden for the rest of the session.
        /// </summary>
        public bool IsUpdateRequired
        {
            get => _isUpdateRequired;
            set
            {
                _isUpdateRequired = value;
                OnPropertyChanged();
                NotifyAllSteps();
            }
        }

        /// <summary>
        /// Also re-raises the step flags, so setting it hides the wizard at once and clearing it
        /// shows the current step again.
        /// </summary>
        public bool IsSubscriptionBlocked
        {
            get => _isSubscriptionBlocked;
            set
            {
                _isSubscriptionBlocked = value;
                OnPropertyChanged();
                NotifyAllSteps();
            }
        }

        public string UpdateAvailableVersion
        {
            get => _updateAvailableVersion;
            set { _updateAvailableVersion = value; OnPropertyChanged(); }
        }

        public string UpdateWhatNewUrl
        {
            get => _updateWhatNewUrl;
            set { _updateWhatNewUrl = value; OnPropertyChanged(); }
        }

        public string UpdateDownloadUrl
        {
            get => _updateDownloadUrl;
            set { _updateDownloadUrl = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Bound directly to the view; it holds localized text, raw exception text or an empty
        /// string.
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        public bool CanEdit
        {
            get => _canEdit;
            set { _canEdit = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// CanLogin and IsNavVisible both read IsBusy, so both are re-raised with it.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanLogin));
                OnPropertyChanged(nameof(IsNavVisible));
            }
        }

        /// <summary>
        /// Each status setter re-raises CanLogin because CanLogin is computed from these statuses.
        /// </summary>
        public ServiceStatus ClobStatus
        {
            get => _clobStatus;
            set { _clobStatus = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanLogin)); }
        }

        public ServiceStatus RelayerStatus
        {
            get => _relayerStatus;
            set { _relayerStatus = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanLogin)); }
        }

        public ServiceStatus WalletStatus
        {
            get => _walletStatus;
            set { _walletStatus = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanLogin)); }
        }

        /// <summary>
        /// Only the CLOB and relayer statuses count here; WalletStatus is shown but not checked.
        /// For example, Clob Online and Relayer Offline give false whatever the wallet status is.
        /// </summary>
        public bool CanLogin => !IsBusy &&
                                ClobStatus   == ServiceStatus.Online &&
                                RelayerStatus == ServiceStatus.Online;

        // -------------------------
        // Step / Wizard Logic
        // -------------------------

        public int CurrentStep
        {
            // No range check is made. ExecuteBack decrements and ExecuteNext assigns fixed values,
            // and HeaderTitle is raised because it switches on this value.
            get => _currentStep;
            set
            {
                _currentStep = value;
                OnPropertyChanged();
                NotifyAllSteps();
                OnPropertyChanged(nameof(HeaderTitle));
            }
        }

        /// <summary>
        /// Raises every property computed from CurrentStep or from the three blocker flags. Any new
        /// step flag or blocker-dependent property must be added here.
        /// </summary>
        private void NotifyAllSteps()
        {
            OnPropertyChanged(nameof(IsStep1));
            OnPropertyChanged(nameof(IsStep2));
            OnPropertyChanged(nameof(IsStep3));
            OnPropertyChanged(nameof(IsStep4));
            OnPropertyChanged(nameof(IsStep5));
            OnPropertyChanged(nameof(IsFirstVisibleStep));
            OnPropertyChanged(nameof(IsPinConfirmVisible));
            OnPropertyChanged(nameof(IsNavVisible));
        }

        // Forbid cycling to an invisible step when a blocker is shown
        public bool IsStep1 => CurrentStep == 1 && !IsCheckingVersion && !IsUpdateRequired && !IsSubscriptionBlocked;
        /// <summary>
        /// Same pattern as IsStep1: matching the step number is not enough while a blocker flag is
        /// set.
        /// </summary>
        public bool IsStep2 => CurrentStep == 2 && !IsCheckingVersion && !IsUpdateRequired && !IsSubscriptionBlocked;
        public bool IsStep3 => CurrentStep == 3 && !IsCheckingVersion && !IsUpdateRequired && !IsSubscriptionBlocked;
        public bool IsStep4 => CurrentStep == 4 && !IsCheckingVersion && !IsUpdateRequired && !IsSubscriptionBlocked;
        public bool IsStep5 => CurrentStep == 5 && !IsCheckingVersion && !IsUpdateRequired && !IsSubscriptionBlocked;
        /// <summary>
        /// Also hides navigation while IsBusy, so Back and Next cannot be pressed during decryption
        /// or validation.
        /// </summary>
        public bool IsNavVisible => !IsBusy && !IsUpdateRequired && !IsCheckingVersion && !IsSubscriptionBlocked;

        // New users start at step 1; returning users start at step 3 (PIN unlock).
        public bool IsNewUser => _isNewUser;
        /// <summary>
        /// Back stops at this step. For a returning user forced to step 5 by an invalid stored key,
        /// Back goes from 5 to 4, then to 3, and stops there.
        /// </summary>
        public bool IsFirstVisibleStep => (_isNewUser && CurrentStep == 1) || (!_isNewUser && CurrentStep == 3);

        /// <summary>True when the PIN-confirm field should be visible (new user, step 3).</summary>
        public bool IsPinConfirmVisible => IsStep3 && _isNewUser;

        /// <summary>
        /// Wallet address saved in config.json — shown read-only for
        /// returning users so they can confirm which account they are unlocking.
        /// Empty when no config exists yet.
        /// </summary>
        public string WalletPreview
        {
            get
            {
                // Computed from the live configuration on each read, with whitespace-only
                // addresses returned as empty; no setter raises a change for it.
                var addr = ConfigurationService.Current?.WalletAddress;
                return string.IsNullOrWhiteSpace(addr) ? "" : addr;
            }
        }

        /// <summary>True when there is a saved wallet to preview.</summary>
        public bool HasWalletPreview => !_isNewUser && !string.IsNullOrEmpty(WalletPreview);

        /// <summary>
        /// Gives the localized header for the current step; step 3 wording depends on whether a
        /// wallet file exists.
        /// </summary>
        public string HeaderTitle
        {
            get
            {
                // Values outside 1 to 5 fall to the default and show the welcome header.
                switch (CurrentStep)
                {
                    case 1: return LanguageService.GetString("Str_Welcome");
                    case 2: return LanguageService.GetString("Str_TermsOfUse");
                    case 3: return _isNewUser
                        ? LanguageService.GetString("Str_SetupPIN")
                        : LanguageService.GetString("Str_UnlockWallet");
                    case 4: return ""; // each step header is in XAML
                    case 5: return LanguageService.GetString("Str_Security");
                    default: return LanguageService.GetString("Str_Welcome");
                }
            }
        }

        // -------------------------
        // Commands
        // -------------------------

        public ICommand NextCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand ExitCommand { get; }
        public ICommand ResetCommand { get; }
        public ICommand SetLanguageCommand { get; }
        public ICommand TogglePrivateKeyVisibilityCommand { get; }
        public ICommand ToggleApiKeyVisibilityCommand { get; }
        public ICommand ToggleApiSecretVisibilityCommand { get; }
        public ICommand TogglePassphraseVisibilityCommand { get; }
        public ICommand OpenUpdateDownloadCommand { get; }
        public ICommand OpenWhatNewCommand { get; }
        public ICommand OpenSubscriptionPageCommand { get; }
        public ICommand OpenGetKeysCommand { get; }
        public ICommand OpenGetPrivateKeyCommand { get; }

        /// <summary>
        /// Raised only at the end of ExecuteFinalLoginAsync, after the subscription check passes
        /// and the configuration is saved.
        /// </summary>
        public event Action RequestClose;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// arguments.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // -------------------------
        // Startup checks: version check, then subscription pre-check for existing users
        // -------------------------

        private async Task RunStartupChecksAsync()
        {
            // Version probe: shows a neutral status while the request is in flight.
            IsCheckingVersion = true;
            // The neutral checking message shows while IsCheckingVersion keeps every step hidden.
            StatusMessage = LanguageService.GetString("Str_CheckingVersion");

            // The response decides, through IsOutdated, whether the app may continue at all.
            var versionInfo = await VersionCheckService.CheckAsync();

            // On an outdated version the method returns before the subscription and connectivity
            // checks. CanLogin therefore stays false, and the wizard stays hidden behind
            // IsUpdateRequired.
            if (VersionCheckService.IsOutdated(versionInfo))
            {
                // Hard gate — force upgrade.
                IsCheckingVersion = false;
                IsUpdateRequired = true;
                UpdateAvailableVersion = versionInfo.LastVersion;
                UpdateWhatNewUrl = versionInfo.LinkWhatNew;
                UpdateDownloadUrl = versionInfo.LinkForNew;
                StatusMessage = ""; // UpdateRequiredTitle is already shown by XAML
                Logger.Log("[Login] UPDATE REQUIRED: " + versionInfo.LastVersion);
                return;
            }

            // Version OK — now do the subscription pre-check BEFORE letting
            // the user into the login wizard.
            await RunSubscriptionPreCheckAsync();

            // Cleared only after the subscription pre-check, so the wizard does not appear between
            // the two checks.
            IsCheckingVersion = false;

            // A blocked subscription skips the connectivity probes; the wizard stays hidden behind
            // the flag.
            if (IsSubscriptionBlocked)
            {
                // The subscription screen is displayed through the
                // IsSubscriptionBlocked flag — no wizard navigation needed from here.
                return;
            }

            StatusMessage = "";
            // Connectivity is probed only once the version and subscription gates pass, so
            // CanLogin can become true only on this path or on a later retry.
            await RunConnectivityChecksAsync();
        }

        /// <summary>
        /// Pre-checks the subscription for returning users using the email kept in the wallet file
        /// header, without needing the PIN. Any blocking result sets IsSubscriptionBlocked, which
        /// the caller reads after the await.
        /// </summary>
        private async Task RunSubscriptionPreCheckAsync()
        {
            // Only applies to returning users — new users have no wallet file yet.
            if (_isNewUser) return;

            // Reads the email without decrypting. If it is missing, the check is left to
            // ExecuteFinalLoginAsync, which uses the decrypted email.
            var email = WalletEncryptionService.TryReadEmail();
            if (string.IsNullOrWhiteSpace(email))
            {
                // Cannot pre-check if the header has no email.
                // The final login does the check with the decrypted email.
                return;
            }

            Email = email; // Pre-populate read-only field
            StatusMessage = LanguageService.GetString("Str_LicenseChecking");

            // A non-empty service message is shown as is; otherwise the localized expired text is
            // used.
            var subResult = await SubscriptionService.CheckAsync(email);
            if (!subResult.Allowed)
            {
                StatusMessage = string.IsNullOrEmpty(subResult.Message)
                    ? LanguageService.GetString("Str_LicenseExpired")
                    : subResult.Message;
                // Setting this flag hides every step at once; the caller then clears
                // IsCheckingVersion and returns.
                IsSubscriptionBlocked = true;
                Logger.Log("[Login] Startup subscription pre-check BLOCKED for '" + email + "'.");
            }
        }

        /// <summary>
        /// Can be awaited from the startup chain or called unawaited as a retry from ExecuteNext.
        /// Setting all three statuses to Checking first makes CanLogin false while the probes run.
        /// </summary>
        public async Task RunConnectivityChecksAsync()
        {
            ClobStatus    = ServiceStatus.Checking;
            RelayerStatus = ServiceStatus.Checking;
            WalletStatus  = ServiceStatus.Checking;

            // The three probes start together and run in parallel rather than one after another.
            var clobTask   = ConnectivityService.CheckClobStatusAsync();
            var relayTask  = ConnectivityService.CheckRelayerStatusAsync();
            var walletTask = ConnectivityService.CheckWalletApiStatusAsync();

            await Task.WhenAll(clobTask, relayTask, walletTask);

            // After WhenAll these awaits complete at once and only unwrap the results; each
            // assignment re-raises CanLogin.
            ClobStatus    = await clobTask;
            RelayerStatus = await relayTask;
            WalletStatus  = await walletTask;

            // The failure message depends only on the two services that CanLogin requires.
            if (ClobStatus != ServiceStatus.Online || RelayerStatus != ServiceStatus.Online)
                StatusMessage = LanguageService.GetString("Str_Login_ConnectionFailed");
        }

        // -------------------------
        // Execution Logic
        // -------------------------

        private void ExecuteBack()
        {
            // Returns silently on the first visible step; otherwise it moves back one step and
            // clears any stale message.
            if (IsFirstVisibleStep) return;
            CurrentStep--;
            StatusMessage = "";
        }

        /// <summary>
        /// Handles each Next press by branching on CurrentStep. Each branch validates its inputs
        /// and then either advances the step, shows a message and stays, or finishes login. Only
        /// the version gates are checked here; the subscription block hides the step views instead.
        /// </summary>
        private async void ExecuteNext()
        {
            if (IsCheckingVersion || IsUpdateRequired) return;

            StatusMessage = "";

            if (CurrentStep == 1)
            {
                // The check only asks for a non-blank string containing '@', so "a@b" passes; the
                // subscription service checks the email at final login.
                if (string.IsNullOrWhiteSpace(Email) || !Email.Contains("@"))
                {
                    StatusMessage = LanguageService.GetString("Str_Login_InvalidEmail");
                    return;
                }
                // E-mail is checked against the subscription service at final login
                CurrentStep = 2;
            }
            else if (CurrentStep == 2)
            {
                // Terms of Use accepted. Version check & server connections already done.
                CurrentStep = 3;
            }
            else if (CurrentStep == 3)
            {
                // ---- PIN handling ----
                var raw = _password ?? "";
                // Only an empty PIN is rejected here; any non-empty string goes on.
                if (string.IsNullOrEmpty(raw))
                {
                    StatusMessage = LanguageService.GetString("Str_Login_PinLengthError");
                    return;
                }

                if (_isNewUser)
                {
                    // --- New user: raw PIN + raw confirmation ---
                    if (string.IsNullOrEmpty(_confirmPassword) || raw != _confirmPassword)
                    {
                        StatusMessage = LanguageService.GetString("Str_Login_PinMismatch");
                        ClearPinBoxes();
                        return;
                    }
                    // Cached for the later WalletEncryptionService.Save in step 5;
                    // ResetCredentials sets it back to null.
                    _currentPin = raw;
                    Logger.Log($"[Login] New-user password set ({raw.Length} chars). Proceeding to API Keys step.");
                    CurrentStep = 4;
                }
                else
                {
                    // --- Returning user: attempt local decryption ---
                    if (WalletEncryptionService.IsLegacyWallet())
                    {
                        // Legacy wallet — requires one-time reset.
                        StatusMessage = LanguageService.GetString("Str_Login_LegacyWalletReset");
                        // A legacy wallet file cannot be unlocked here; the message points the
                        // user to a reset.
                        ClearPinBoxes();
                        return;
                    }

                    // Busy hides navigation and makes CanLogin false while decryption runs.
                    IsBusy = true;
                    StatusMessage = LanguageService.GetString("Str_Login_VerifyingPin");

                    AppConfig config = null;
                    WalletEncryptionService.LoadResult res = WalletEncryptionService.LoadResult.Corrupted;
                    // Decryption runs on a worker thread. config and res are given values
                    // beforehand because the lambda assigns them and C# needs them definitely
                    // assigned before they are read after the await.
                    await Task.Run(() => config = WalletEncryptionService.TryLoad(raw, out res));

                    IsBusy = false;
                    StatusMessage = "";

                    // A null config means a failed unlock. A legacy-format result gets the reset
                    // message, and every other result is reported as a PIN mismatch.
                    if (config == null)
                    {
                        if (res == WalletEncryptionService.LoadResult.LegacyFormat)
                            StatusMessage = LanguageService.GetString("Str_Login_LegacyWalletReset");
                        else
                            StatusMessage = LanguageService.GetString("Str_Login_PinMismatch");
                        ClearPinBoxes();
                        return;
                    }

                    // ── API-key sync: align wallet.dat with config.json ──
                    // wallet.dat can have empty API fields; in that case the
                    // non-empty keys from config.json are preserved.
                    var apiKeyBeforeLoad    = ConfigurationService.Current?.ApiKey?.Trim();
                    var apiSecretBeforeLoad = ConfigurationService.Current?.ApiSecret?.Trim();
                    var passphraseBeforeLoad = ConfigurationService.Current?.Passphrase?.Trim();

                    // The previous key values are captured just above, because this call replaces
                    // the current configuration with the decrypted one.
                    ConfigurationService.SetCurrent(config);

                    // Only an empty ApiKey in the file triggers the restore. All three values are
                    // then taken from before the load, even if the file held a non-empty secret or
                    // passphrase.
                    if (string.IsNullOrEmpty(config.ApiKey) && !string.IsNullOrEmpty(apiKeyBeforeLoad))
                    {
                        Logger.Log("[Login] wallet.dat had empty API keys — restoring from config.json.");
                        // Copied into the builder fields and also into config, so the view fields
                        // set below show the patched values.
                        ConfigurationService.Current.ApiKey        = apiKeyBeforeLoad;
                        ConfigurationService.Current.ApiSecret     = apiSecretBeforeLoad;
                        ConfigurationService.Current.Passphrase    = passphraseBeforeLoad;
                        ConfigurationService.Current.BuilderApiKey    = apiKeyBeforeLoad;
                        ConfigurationService.Current.BuilderSecret    = apiSecretBeforeLoad;
                        ConfigurationService.Current.BuilderPassphrase = passphraseBeforeLoad;
                        config.ApiKey                              = apiKeyBeforeLoad;
                        config.ApiSecret                           = apiSecretBeforeLoad;
                        config.Passphrase                          = passphraseBeforeLoad;
                    }
                    else
                    {
                        // wallet.dat has valid API keys — ensure builder fields match.
                        ConfigurationService.Current.BuilderApiKey    = config.BuilderApiKey?.Trim()    ?? "";
                        // Builder fields come from the decrypted file, trimmed, with null stored
                        // as an empty string.
                        ConfigurationService.Current.BuilderSecret    = config.BuilderSecret?.Trim()    ?? "";
                        ConfigurationService.Current.BuilderPassphrase = config.BuilderPassphrase?.Trim() ?? "";
                    }

                    // Populate ViewModel fields from the loaded (and possibly patched) config.
                    Email        = config.Email ?? Email;
                    // These setters update the bound fields from the decrypted file or the patched
                    // values.
                    ApiKey       = config.ApiKey;
                    ApiSecret    = config.ApiSecret;
                    Passphrase   = config.Passphrase;
                    WalletAddress = config.WalletAddress;
                    PrivateKey   = config.PrivateKey;

                    // ── Private-key structural check after PIN unlock ──────────
                    // Re-normalize the stored key; on failure, force PrivateKey
                    // re-entry in Step 5.
                    if (!PrivateKeyValidator.TryNormalizePrivateKey(
                            config.PrivateKey, out var normalizedKey, out _))
                    {
                        // On a structurally invalid stored key, the PIN is cached, the key is
                        // cleared and the wizard jumps to step 5, where a new key is validated and
                        // saved with this same PIN.
                        Logger.Log("[Login] Stored private key is structurally invalid — forcing re-import (Step 5).");
                        _currentPin = raw;
                        PrivateKey = "";
                        CurrentStep = 5;
                        StatusMessage = LanguageService.GetString("Str_Login_StoredKeyInvalid");
                        OpenUrl(PrivateKeyValidator.KeyExportUrl);
                        return;
                    }
                    // The normalized key goes into the view field and the in-memory config only;
                    // the wallet file is not rewritten here.
                    PrivateKey = normalizedKey;
                    ConfigurationService.Current.PrivateKey = normalizedKey;

                    // PIN correct — check connectivity before proceeding.
                    if (!CanLogin)
                    {
                        // If the services are not online, the probes restart and the method
                        // returns. The PIN boxes are not cleared, so pressing Next again repeats
                        // the decryption.
                        StatusMessage = LanguageService.GetString("Str_Login_ConnectingServer");
                        _ = RunConnectivityChecksAsync();
                        return;
                    }

                    // ── Header upgrade: V2 -> V3 ──
                    // One-time re-save of wallet.dat files whose header lacks
                    // the email field, using the decrypted configuration.
                    if (WalletEncryptionService.NeedsEmailHeaderUpgrade())
                    {
                        // Rewrites the wallet file with the decrypted config and the PIN just
                        // entered. An exception is only logged, and login continues.
                        try
                        {
                            WalletEncryptionService.Save(ConfigurationService.Current, raw);
                            Logger.Log("[Login] Upgraded wallet.dat V2 → V3 (e-mail header).");
                        }
                        catch (Exception upEx)
                        {
                            // Non-fatal: the user can still log in.
                            Logger.Log("[Login] V3 upgrade failed: " + upEx.Message);
                        }
                    }

                    Logger.Log("[Login] Returning user unlocked wallet. Logging in.");
                    // Busy stays set through the final login; ExecuteFinalLoginAsync clears it
                    // only on a subscription block.
                    IsBusy = true;
                    await ExecuteFinalLoginAsync();
                }
            }
            else if (CurrentStep == 4)
            {
                // Wallet address step
                if (!CanLogin)
                {
                    // Steps 4 and 5 both need CanLogin; a failure restarts the probes without
                    // awaiting them and leaves the step unchanged.
                    StatusMessage = LanguageService.GetString("Str_Login_ConnectionFailed");
                    _ = RunConnectivityChecksAsync();
                    return;
                }

                // Blank addresses and badly formed addresses get separate messages.
                if (string.IsNullOrWhiteSpace(WalletAddress))
                {
                    StatusMessage = LanguageService.GetString("Str_Login_WalletNotDetected");
                    return;
                }
                
                if (!PrivateKeyValidator.IsValidAddressFormat(WalletAddress))
                {
                    StatusMessage = LanguageService.GetString("Str_Login_InvalidWallet");
                    return;
                }

                // The normalized form is written back, so later saves and the relayer keys use it.
                WalletAddress = PrivateKeyValidator.NormalizeAddress(WalletAddress);
                CurrentStep = 5; // Private Key Step
                StatusMessage = "";
            }
            else if (CurrentStep == 5)
            {
                // Private Key Step
                if (!CanLogin)
                {
                    // Checked again because the connection may have dropped since step 4.
                    StatusMessage = LanguageService.GetString("Str_Login_ConnectionFailed");
                    _ = RunConnectivityChecksAsync();
                    return;
                }

                // Private key is mandatory.
                if (string.IsNullOrWhiteSpace(PrivateKey))
                {
                    // A blank key stops here before any parsing.
                    StatusMessage = LanguageService.GetString("Str_Login_KeyNotDetected");
                    return;
                }

                // Structural validation + normalization; also yields the signer address.
                string normalizedPrivateKey;
                // Besides normalizing the key, this gives the signer address that is stored as
                // DerivedAddress below.
                if (!PrivateKeyValidator.TryNormalizePrivateKey(PrivateKey, out normalizedPrivateKey, out string eoaAddress))
                {
                    StatusMessage = LanguageService.GetString("Str_Login_InvalidKey");
                    // On an invalid key the export page opens, so the user can copy the key again.
                    OpenUrl(PrivateKeyValidator.KeyExportUrl);
                    return;
                }
                PrivateKey = normalizedPrivateKey;

                try
                {
                    // Busy and CanEdit stay locked until the try block either finishes login or
                    // resets them on a failure path.
                    IsBusy = true;
                    CanEdit = false;
                    StatusMessage = LanguageService.GetString("Str_Login_CheckingDatabase");

                    // 1. Save so the rest of the app sees the keys immediately.
                    ConfigurationService.Save(Email, PrivateKey, ApiKey, ApiSecret, Passphrase, WalletAddress, false, null, true);
                    // Set on the in-memory config after the save. The later
                    // WalletEncryptionService.Save call passes Current, so it gets this value.
                    ConfigurationService.Current.DerivedAddress = eoaAddress;

                    // 2. Validate the keys with a micro-transfer through the relayer.
                    //    On failure the error is shown to the user and wallet.dat is NOT saved.
                    StatusMessage = LanguageService.GetString("Str_Login_ValidatingWallet");

                    // A false result returns a localized message; the wallet file is not written.
                    var (microOk, microError) = await ValidateWalletWithMicroTransferAsync();
                    if (!microOk)
                    {
                        // The configuration saved above is kept, but no wallet file is written,
                        // and editing is enabled again so the keys can be corrected.
                        StatusMessage = microError;
                        IsBusy = false;
                        CanEdit = true;
                        return;
                    }

                    StatusMessage = LanguageService.GetString("Str_Login_CheckingDatabase");
                    // Encrypts with the PIN cached in step 3 or in the invalid-stored-key branch,
                    // on a worker thread.
                    await Task.Run(() => WalletEncryptionService.Save(ConfigurationService.Current, _currentPin));
                    Logger.Log("[Login] " + (_isNewUser ? "New-user setup complete. wallet.dat created." : "Private key re-imported. wallet.dat updated.") + " Signer=" + eoaAddress);

                    // Runs inside this try, so an exception from the final login is reported by
                    // the catch below.
                    await ExecuteFinalLoginAsync();
                }
                catch (Exception ex)
                {
                    // The raw exception text is appended to a localized prefix.
                    StatusMessage = LanguageService.GetString("Str_Login_GeneralError") + ex.Message;
                    IsBusy = false;
                    CanEdit = true;
                }
            }
        }

        /// <summary>
        /// Builds a PolymarketKeys from the current in-memory config and sends a
        /// 0.001 USDC transfer through PolymarketRelayerService to check that the
        /// keys are accepted by the relayer.
        /// 
        /// Returns:
        ///   (true,  "")      -> safe to finalize.
        ///   (false, message) -> problem keys; caller reverts CanEdit and shows the message.
        /// 
        /// Errors mentioning insufficient funds/balance map to a "no funds" message,
        /// everything else to a generic validation failure.
        /// </summary>
        private async Task<(bool Ok, string Error)> ValidateWalletWithMicroTransferAsync()
        {
            try
            {
                var cfg = ConfigurationService.Current;
                // Every field is trimmed, with null as an empty string. Builder fields fall back
                // per field: an empty BuilderApiKey with ApiKey " k1 " sends "k1".
                var keys = new PolymarketKeys
                {
                    ApiKey      = cfg.ApiKey?.Trim() ?? "",
                    Secret      = cfg.ApiSecret?.Trim() ?? "",
                    Passphrase  = cfg.Passphrase?.Trim() ?? "",
                    PrivateKey  = cfg.PrivateKey?.Trim() ?? "",
                    ProxyWallet = cfg.WalletAddress?.Trim() ?? "",
                    // Builder fields fall back to the regular credentials.
                    BuilderApiKey     = string.IsNullOrEmpty(cfg.BuilderApiKey)    ? (cfg.ApiKey?.Trim()      ?? "") : cfg.BuilderApiKey.Trim(),
                    BuilderSecret     = string.IsNullOrEmpty(cfg.BuilderSecret)    ? (cfg.ApiSecret?.Trim()   ?? "") : cfg.BuilderSecret.Trim(),
                    BuilderPassphrase = string.IsNullOrEmpty(cfg.BuilderPassphrase)? (cfg.Passphrase?.Trim()  ?? "") : cfg.BuilderPassphrase.Trim(),
                };

                // A new relayer service is created for each validation call.
                var relayer = new PolymarketRelayerService();

                // SendUsdcTransferAsync(decimal amount, string recipient, PolymarketKeys keys)
                string relayerId = await relayer.SendUsdcTransferAsync(
                    0.001m,
                    "0x1111111111111111111111111111111111111111",
                    keys);
                // Only the relayer's returned id is logged; a result without an exception counts
                // as success.
                Logger.Log($"[SetupValidation] Micro-transfer aceita pelo relayer: {relayerId}");

                return (true, "");
            }
            catch (Exception ex)
            {
                Logger.Log($"[SetupValidation] Micro-transfer FALHOU: {ex.Message}");
                string msg = ex.Message ?? "";

                // A case-insensitive substring match on the exception text. For example, "Transfer
                // amount exceeds balance" matches both "exceeds" and "balance" and gets the
                // no-funds message.
                bool likelyFunds = msg.IndexOf("insufficient", StringComparison.OrdinalIgnoreCase) >= 0
                                || msg.IndexOf("balance",      StringComparison.OrdinalIgnoreCase) >= 0
                                || msg.IndexOf("exceeds",      StringComparison.OrdinalIgnoreCase) >= 0;

                string userMsg = LanguageService.GetString(likelyFunds
                    ? "Str_Login_ValidationNoFunds"
                    : "Str_Login_ValidationFailed");

                // The raw exception text goes only to the log; the caller shows this localized
                // string.
                return (false, userMsg);
            }
        }

        /// <summary>
        /// The last gate before closing. It re-checks the subscription with the current Email,
        /// saves the configuration, reads the pUSD balance, sets the Sentry scope and raises
        /// RequestClose. Reached from the returning-user unlock and from step 5.
        /// </summary>
        private async Task ExecuteFinalLoginAsync()
        {
            // A block left from an earlier attempt is cleared first, so a passing check shows the
            // wizard again.
            IsSubscriptionBlocked = false;
            StatusMessage = LanguageService.GetString("Str_LicenseChecking");

            var subResult = await SubscriptionService.CheckAsync(Email);
            // On a block, busy and edit states are reset here because the callers leave them
            // locked.
            if (!subResult.Allowed)
            {
                StatusMessage = string.IsNullOrEmpty(subResult.Message)
                    ? LanguageService.GetString("Str_LicenseExpired")
                    : subResult.Message;
                IsSubscriptionBlocked = true;
                IsBusy = false;
                CanEdit = true;
                Logger.Log("[Login] BLOCKED by subscription gate for '" + Email + "'.");
                return;
            }
            // Saved before the balance lookup, so a balance failure does not affect what is
            // stored.
            ConfigurationService.Save(Email, PrivateKey, ApiKey, ApiSecret, Passphrase, WalletAddress, false, null, true);

            // Stays 0 if the lookup throws, so the logs and tags then show 0.00.
            decimal balance = 0;
            try
            {
                // Balance query uses the V2 collateral (pUSD) balance helper.
                var w3 = new ObtaZo.Services.PolymarketWeb3Service();
                w3.SetWalletAddress(WalletAddress);
                balance = await w3.GetPUSDBalanceAsync();
            }
            catch { /* balance not critical for login */ }

            // Identifies the Sentry user by wallet address and attaches email, balance, app
            // version and collateral tags to events captured afterwards.
            SentrySdk.ConfigureScope(scope =>
            {
                scope.User = new SentryUser
                {
                    Id = WalletAddress,
                    Username = WalletAddress,
                    Email = Email,
                    Other = new Dictionary<string, string>
                    {
                        { "balance_pusd", balance.ToString("F2") },
                        { "email", Email ?? "" }
                    }
                };
                scope.SetTag("wallet_address", WalletAddress);
                scope.SetTag("email", Email ?? "");
                scope.SetTag("balance_pusd", balance.ToString("F2"));
                scope.SetTag("app_version", VersionCheckService.CurrentVersion);
                scope.SetTag("collateral", "pUSD");
            });
            Logger.Log($"[Login] Login complete. Wallet={WalletAddress} | Balance={balance:F2} pUSD");
            // An info-level Sentry event records each completed login with the email, wallet and
            // balance.
            SentrySdk.CaptureMessage($"User Logged In: {Email} | {WalletAddress} | Balance: {balance:F2} pUSD", SentryLevel.Info);

            // Only raised after every earlier step in this method has finished.
            RequestClose?.Invoke();
        }

        // Clears both PIN boxes and notifies the View to wipe the passwordboxes.
        public void ClearPinBoxes()
        {
            // The setters reset the bound strings. The view's password boxes keep their own text,
            // so the event asks the view to wipe them.
            Password = "";
            ConfirmPassword = "";
            ClearPasswordBoxesRequested?.Invoke();
        }

        public event Action ClearPasswordBoxesRequested;

        private void ExecuteSetLanguage(object lang)
        {
            // Non-string or unknown values are ignored. Only HeaderTitle is re-raised here, since
            // it is built from localized strings.
            if (lang is string langStr && Enum.TryParse<LanguageService.Languages>(langStr, out var parsed))
            {
                LanguageService.SetLanguage(parsed);
                OnPropertyChanged(nameof(HeaderTitle));
            }
        }

        /// <summary>
        /// Clears the typed credentials and the cached PIN and returns to the start step for this
        /// user type. Nothing on disk is changed.
        /// </summary>
        private void ResetCredentials()
        {
            Logger.LogAction("Reset Login Credentials", "ui.auth");
            CanEdit = true;
            // Chained assignment runs each setter in turn, so every bound field is notified.
            Email = ApiKey = ApiSecret = Passphrase = WalletAddress = PrivateKey = "";
            _currentPin = null;
            StatusMessage = "";
            ClearPinBoxes();
            CurrentStep = _isNewUser ? 1 : 3;
        }

        private void OpenSubscriptionPage()
        {
            // Adds the trimmed, URL-escaped email with the right separator. A base that already
            // contains '?' gets "&email=...", and one without gets "?email=...".
            var baseUrl = AppEndpoints.SubscriptionManageUrl;
            if (!string.IsNullOrWhiteSpace(Email))
            {
                var sep = baseUrl.Contains('?') ? "&" : "?";
                baseUrl = baseUrl + sep + "email=" + Uri.EscapeDataString(Email.Trim());
            }
            OpenUrl(baseUrl);
        }

        /// <summary>
        /// Shell execution opens the link in the default handler. Blank URLs are skipped, and
        /// launch exceptions are logged.
        /// </summary>
        private static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Log("[OpenUrl] " + ex.Message);
            }
        }

        // For new users: populated in step 1.
        // For returning users: pre-loaded in constructor from ConfigurationService.Current.
        private string _email;
        // Backing fields used by the PIN wizard (non-readonly).
        private string _password      = "";
        /// <summary>
        /// Both PIN fields start as empty strings, not null, so the step-3 checks and the strength
        /// properties work before the view sends any text.
        /// </summary>
        private string _confirmPassword = "";
        // The PIN cached for the save call.
        private string _currentPin;

        // _isCheckingVersion initialised to true: prevents any flash of the
        // Login form before the server confirms the user is allowed in.
        private bool _isCheckingVersion = true;
    }
}
