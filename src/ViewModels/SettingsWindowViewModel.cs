/*
 * Backs a settings window. The constructor fills the name, email, license key, version and
 * activation flag once, from app settings and the record returned by d.A(), then picks the
 * starting tab. CanActivate is computed on each read, but these setters raise no change
 * notification, so the view must run LicenseKeyChangedCommand after edits to refresh it.
 */
using A;
using Tao.Mvvm;
using System.Collections.Generic;
using Tao.Models;

namespace Tao.ViewModels
{
    public class SettingsWindowViewModel : BindableBase
    {
        private int _tabSelected;
        private DelegateCommand<object> _LicenseKeyChangedCommand, _ReactivateCommand;

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        string _title = Tr.Get("Settings");
        public SettingsWindowViewModel()
        {
            D x = d.A();

            RegisteredName = App.AppSetting.RegisteredName;
            // Email and key stay blank unless x.Registered is true, so an unregistered record
            // keeps CanActivate false until the user fills in all three fields.
            RegisteredEmailAddress = x.Registered ? x.Email : string.Empty;
            LicenseKey = x.Registered ? x.Code16 : string.Empty;
            Version = Tr.Format("VersionFormat", App.CurrentVersion);
            IsActivated = App.HasActivated;

            // Activated installs open on tab 0 and others on tab 1; for example, IsActivated false
            // gives TabSelected 1.
            if (IsActivated)
                TabSelected = 0;
            else
                TabSelected = 1;
        }

        public List<KeyValueModel> OptionsItems { get; set; }
        
        /// <summary>
        /// True only when name, email and key are all non-null and non-empty; whitespace-only text
        /// still counts as filled.
        /// </summary>
        public bool CanActivate
        {
            get
            {
                return
                    !string.IsNullOrEmpty(RegisteredName)
                    && !string.IsNullOrEmpty(RegisteredEmailAddress)
                    && !string.IsNullOrEmpty(LicenseKey);
            }
        }

        public string RegisteredName { get; set; }
        public string RegisteredEmailAddress { get; set; }
        public string LicenseKey { get; set; }
        public string Version { get; set; }
        public bool IsActivated { get; set; }
        public string ResultMessage { get; set; }

        public int TabSelected
        {
            get { return _tabSelected; }
            set { SetProperty(ref _tabSelected, value); }
        }


        public DelegateCommand<object> LicenseKeyChangedCommand
        {
            get
            {
                // Created on first get and then cached, so every binding shares one instance.
                return _LicenseKeyChangedCommand
                    ?? (_LicenseKeyChangedCommand = new DelegateCommand<object>(
                        x =>
                        {
                            RaisePropertyChanged("CanActivate");
                        }
                    ));
            }
        }

        public DelegateCommand<object> ReactivateCommand
        {
            get
            {
                return _ReactivateCommand
                    ?? (_ReactivateCommand = new DelegateCommand<object>(
                        x =>
                        {
                            // Only changes the selected tab; IsActivated and the license fields
                            // are left as they are.
                            TabSelected = 2;
                        }
                    ));
            }
        }
    }
}
