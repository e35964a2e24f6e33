/*
 * Gives typed access to the address of the update-check web service: Default returns one shared
 * synchronized instance, and the single read-only property returns the configured endpoint.
 */
namespace Sage.Ssdp.Security.Client.Properties {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Created once, when the type is first used, and wrapped so that access from several
        /// threads is serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:8080/au/services/UpdateService")]
        public string Sage_Ssdp_Security_Client_CheckForUpdatesWS_UpdateService {
            get {
                // The indexer key must match the setting name exactly, and the cast expects the
                // stored value to be a string.
                return ((string)(this["Sage_Ssdp_Security_Client_CheckForUpdatesWS_UpdateService"]));
            }
        }
    }
}
