/*
 * A WPF view model drives a WiX managed bootstrapper through install, uninstall and repair. The
 * constructor subscribes to engine events, and those handlers carry each action forward. A command
 * sets the UI flags, writes the chosen language to the engine variable LanguageSelection, and
 * calls Plan. OnPlanComplete calls Apply only if planning succeeded, and OnApplyComplete then
 * resets the flags or shuts down. Detection events decide whether Install or Uninstall and Repair
 * are offered, and which language applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Globalization;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Bootstrapper
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// The integer value of each member (English 0, Chinese 1) is what goes into
        /// LanguageSelection, so reordering the members changes what the engine receives.
        /// </summary>
        public enum Language
        {
            English,
            Chinese
        };

        /// <summary>
        /// These handlers are the only way engine progress reaches the UI. Uninstall and Repair
        /// call Detect again, so DetectPackageComplete can fire more than once in a session.
        /// </summary>
        public MainViewModel(BootstrapperApplication bootstrapper)
        {
            IsMainWindowEnabled = true;
            IsThinking = false;

            // Install is offered by default and is hidden only once detection finds one of the
            // language packages installed.
            IsInstallVisiable = true;

            IsUnInstallEnabled = true;
            
            IsRepairEnabled = true;

            IsExitAfterAction = false;

            Bootstrapper = bootstrapper;

            Bootstrapper.ApplyComplete += OnApplyComplete;
            Bootstrapper.DetectPackageComplete += OnDetectPackageComplete;
            Bootstrapper.PlanComplete += OnPlanComplete;
            Bootstrapper.Error += OnError;
            Bootstrapper.DetectRelatedBundle += OnDetectRelatedBundle;

            LanguageDialogEnabled = true;

            CurrentLanguage = Language.English;

            InstallerText = "ElbeTec Updater";

            IsRepairAfterAction = false;
        }

        /// <summary>
        /// This flag also serves as InstallCommand's CanExecute result.
        /// </summary>
        bool isInstallVisiable;
        public bool IsInstallVisiable
        {
            get { return isInstallVisiable; }
            set
            {
                isInstallVisiable = value;
                RaisePropertyChanged("IsInstallVisiable");
            }
        }

        /// <summary>
        /// It shows the current action, for example "Installing...", and then "Done." or "Failed."
        /// once Apply finishes.
        /// </summary>
        string installerText;
        public string InstallerText
        {
            get { return installerText; }
            set
            {
                installerText = value; RaisePropertyChanged("InstallerText");
            }
        }

        /// <summary>
        /// It starts false and only detection sets it true, which makes this the gate for
        /// UninstallCommand.
        /// </summary>
        bool isUnInstallVisiable;
        public bool IsUnInstallVisiable
        {
            get { return isUnInstallVisiable; }
            set
            {
                isUnInstallVisiable = value;
                RaisePropertyChanged("IsUnInstallVisiable");
            }
        }

        bool isRepairVisiable;
        public bool IsRepairVisiable
        {
            get { return isRepairVisiable; }
            set
            {
                isRepairVisiable = value;
                RaisePropertyChanged("IsRepairVisiable");
            }
        }

        bool languageDialogEnabled;
        public bool LanguageDialogEnabled
        {
            get { return languageDialogEnabled; }
            set
            {
                languageDialogEnabled = value;
                RaisePropertyChanged("LanguageDialogEnabled");
            }
        }

        bool isThinking;
        public bool IsThinking
        {
            get { return isThinking; }
            set
            {
                isThinking = value;
                RaisePropertyChanged("IsThinking");
            }
        }


        bool isMainWindowEnabled;
        public bool IsMainWindowEnabled
        {
            get { return isMainWindowEnabled; }
            set
            {
                isMainWindowEnabled = value;
                RaisePropertyChanged("IsMainWindowEnabled");
            }
        }

        /// <summary>
        /// This flag and IsRepairEnabled are cleared when uninstall or repair starts. They are
        /// restored only by OnApplyComplete after a repair.
        /// </summary>
        bool isUnInstallEnabled;
        public bool IsUnInstallEnabled
        {
            get { return isUnInstallEnabled; }
            set
            {
                isUnInstallEnabled = value;
                RaisePropertyChanged("IsUnInstallEnabled");
            }
        }

        bool isRepairEnabled;
        public bool IsRepairEnabled
        {
            get { return isRepairEnabled; }
            set
            {
                isRepairEnabled = value;
                RaisePropertyChanged("IsRepairEnabled");
            }
        }

        /// <summary>
        /// The user picks this before installing. Detection overwrites it with the language of the
        /// package it finds installed.
        /// </summary>
        public Language CurrentLanguage { get; set; }
        /// <summary>
        /// Only InstallExecute sets this true, so the window closes after a successful install but
        /// stays open after uninstall or repair.
        /// </summary>
        bool IsExitAfterAction { get; set; }
        /// <summary>
        /// Only RepairExecute sets this true, so OnApplyComplete can re-enable the action flags and
        /// then clear it.
        /// </summary>
        bool IsRepairAfterAction { get; set; }

        private RelayCommand installCommand;
        public RelayCommand InstallCommand
        {
            get
            {
                // The command is created on first access and then cached. Its CanExecute simply
                // returns IsInstallVisiable.
                return installCommand ?? (installCommand = new RelayCommand(() =>
                {
                    InstallExecute();
                },
                () =>
                {
                    return IsInstallVisiable;
                }));
            }
        }

        private RelayCommand exitCommand;
        public RelayCommand ExitCommand
        {
            get
            {
                return exitCommand ?? (exitCommand = new RelayCommand(() =>
                {
                    ExitExecute();
                }));
            }
        }

        public BootstrapperApplication Bootstrapper { get; private set; }

        /// <summary>
        /// This locks the language choice and hides Install before planning. For example, choosing
        /// Chinese writes 1 to LanguageSelection. Plan returns at once, and the work continues in
        /// OnPlanComplete.
        /// </summary>
        void InstallExecute()
        {
            LanguageDialogEnabled = false;
            IsInstallVisiable = false;
            IsThinking = true;
            IsExitAfterAction = true;

            Bootstrapper.Engine.NumericVariables["LanguageSelection"] = (int)this.CurrentLanguage;

            InstallerText = "Installing...";
            Bootstrapper.Engine.Plan(LaunchAction.Install);
        }

        /// <summary>
        /// Shutting down the bootstrapper dispatcher ends the UI message loop, which is how every
        /// exit path here ends the application.
        /// </summary>
        void ExitExecute()
        {
            CustomInstaller.BootstrapperDispatcher.InvokeShutdown();
        }

        /// <summary>
        /// Errors with code 1602 are ignored. Any other error disables the window, shows the
        /// message and code, and then exits.
        /// </summary>
        void OnError(object sender, ErrorEventArgs e)
        {
            if (1602 != e.ErrorCode)
            {
                IsMainWindowEnabled = false;
                MessageBox.Show(String.Format("Error Message = {0} , Error Code = {1}", e.ErrorMessage, e.ErrorCode), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ExitExecute();
            }
        }

        void OnDetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            // Only a related bundle newer than this bundle's WixBundleVersion stops the run. For
            // example, 2.1 against 2.0 gives CompareTo > 0 and exits, while equal or older
            // versions let detection go on.
            if (e.Version.CompareTo(this.Bootstrapper.Engine.VersionVariables["WixBundleVersion"]) > 0)
            {
                IsMainWindowEnabled = false;

                MessageBox.Show("Another version of this product is already installed. Installation of this version cannot continue.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ExitExecute();
            }
        }

        /// <summary>
        /// A non-negative Status means success. After ExitExecute returns, the rest of the method
        /// still runs and sets the result text.
        /// </summary>
        void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            IsThinking= false;
            if(IsExitAfterAction && e.Status >= 0)
            {
                ExitExecute();
            }
            if (IsRepairAfterAction)
            {
                IsUnInstallEnabled = true;
                IsRepairEnabled = true;
            }
            IsRepairAfterAction = false;
            InstallerText = e.Status >= 0 ? "Done." : "Failed.";
        }

        /// <summary>
        /// Each call reports one package. Whichever language package is Present switches the UI to
        /// Uninstall and Repair and fixes the language. If both are present, the one reported last
        /// decides CurrentLanguage.
        /// </summary>
        void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            if (e.PackageId == "DfuApplicationEnglish" && e.State == PackageState.Present)
            {
                IsUnInstallVisiable = true;
                IsInstallVisiable = false;
                IsRepairVisiable = true;
                LanguageDialogEnabled = false;
                CurrentLanguage = Language.English;
            }
            if (e.PackageId == "DfuApplicationChinese" && e.State == PackageState.Present)
            {
                IsUnInstallVisiable = true;
                IsRepairVisiable = true;
                IsInstallVisiable = false;
                LanguageDialogEnabled = false;
                CurrentLanguage = Language.Chinese;
            }
        }


        void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // Apply runs only when planning succeeded, with no owner window handle. When planning
            // fails, nothing here changes the UI.
            if (e.Status >= 0)
            {
                Bootstrapper.Engine.Apply(IntPtr.Zero);
            }
        }

        private RelayCommand uninstallCommand;
        public RelayCommand UninstallCommand
        {
            get
            {
                return uninstallCommand ?? (uninstallCommand = new RelayCommand(() =>
                {
                    UninstallExecute();
                },
                () =>
                {
                    return IsUnInstallVisiable;
                }));
            }
        }

        /// <summary>
        /// Detect runs again before Plan, so package states are current for the uninstall plan.
        /// LanguageSelection carries the language that detection found.
        /// </summary>
        void UninstallExecute()
        {
            IsThinking = true;
            IsUnInstallEnabled = false;
            IsRepairEnabled = false;
            IsExitAfterAction = false;
            Bootstrapper.Engine.NumericVariables["LanguageSelection"] = (int)this.CurrentLanguage;

            Bootstrapper.Engine.Detect();

            InstallerText = "Uninstalling...";
            Bootstrapper.Engine.Plan(LaunchAction.Uninstall);
        }

        private RelayCommand repairCommand;
        public RelayCommand RepairCommand
        {
            get
            {
                return repairCommand ?? (repairCommand = new RelayCommand(() =>
                {
                    RepairExecute();
                },
                () =>
                {
                    return IsRepairVisiable;
                }));
            }
        }

        /// <summary>
        /// Unlike uninstall, this marks IsRepairAfterAction, so the Uninstall and Repair flags come
        /// back once Apply completes.
        /// </summary>
        void RepairExecute()
        {
            IsThinking = true;
            IsExitAfterAction = false;

            Bootstrapper.Engine.Detect();
            Bootstrapper.Engine.NumericVariables["LanguageSelection"] = (int)this.CurrentLanguage;
            InstallerText = "Repairing...";
            IsUnInstallEnabled = false;
            IsRepairEnabled = false;
            IsRepairAfterAction = true;
            Bootstrapper.Engine.Plan(LaunchAction.Repair);
        }

        /// <summary>
        /// A new list is built on each read, in enum declaration order, for binding to the language
        /// selector.
        /// </summary>
        public IList<Language> Languages
        {
            get
            {
                return Enum.GetValues(typeof(Language)).Cast<Language>().ToList();
            }
        }

        /// <summary>
        /// This reads the OS install UI culture, not the current user's culture. Any language other
        /// than "en" or "zh", for example "de", falls back to English.
        /// </summary>
        private Language GetCurrentCultureInfo()
        {
            CultureInfo ci = CultureInfo.InstalledUICulture;
            if (ci.TwoLetterISOLanguageName.Contains("en"))
            {
                return Language.English;
            }
            else if (ci.TwoLetterISOLanguageName.Contains("zh"))
            {
                return Language.Chinese;
            }

            return Language.English;
        }
    }
}
