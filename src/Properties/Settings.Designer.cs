namespace torneTec.SessionManagerGUI.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public Settings() {
        }

        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }

        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.UserScopedSetting()]
        public string MruMatlabPath {
            get {
                return ((string)(this["MruMatlabPath"]));
            }
            set {
                this["MruMatlabPath"] = ((string)(value));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastKeyStoreImportPath {
            get {
                return ((string)(this["LastKeyStoreImportPath"]));
            }
            set {
                this["LastKeyStoreImportPath"] = ((string)(value));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastKeyStoreExportPath {
            get {
                return ((string)(this["LastKeyStoreExportPath"]));
            }
            set {
                this["LastKeyStoreExportPath"] = ((string)(value));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastMergePath {
            get {
                return ((string)(this["LastMergePath"]));
            }
            set {
                this["LastMergePath"] = ((string)(value));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastMACAddressPath {
            get {
                return ((string)(this["LastMACAddressPath"]));
            }
            set {
                this["LastMACAddressPath"] = ((string)(value));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastLocalCopyPath {
            get {
                return ((string)(this["LastLocalCopyPath"]));
            }
            set {
                this["LastLocalCopyPath"] = ((string)(value));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastSupportInfoPath {
            get {
                return ((string)(this["LastSupportInfoPath"]));
            }
            set {
                this["LastSupportInfoPath"] = ((string)(value));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastLargeMailPath {
            get {
                return ((string)(this["LastLargeMailPath"]));
            }
            set {
                this["LastLargeMailPath"] = ((string)(value));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastAddFileSupportInfoPath {
            get {
                return ((string)(this["LastAddFileSupportInfoPath"]));
            }
            set {
                this["LastAddFileSupportInfoPath"] = ((string)(value));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastKeyStoreAddFile {
            get {
                return ((string)(this["LastKeyStoreAddFile"]));
            }
            set {
                this["LastKeyStoreAddFile"] = ((string)(value));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastAddLicensesForInstallation {
            get {
                return ((string)(this["LastAddLicensesForInstallation"]));
            }
            set {
                this["LastAddLicensesForInstallation"] = ((string)(value));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastUpdateLicensesByfile {
            get {
                return ((string)(this["LastUpdateLicensesByfile"]));
            }
            set {
                this["LastUpdateLicensesByfile"] = ((string)(value));
            }
        }
    }
}
