namespace UniversalIndexer.My {
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Configuration;
    using System.Diagnostics;
    
    [GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    internal sealed class MySettings : ApplicationSettingsBase {
        
        private static MySettings defaultInstance = ((MySettings)(ApplicationSettingsBase.Synchronized(new MySettings())));
        
        [DebuggerNonUserCode()]
        public MySettings() {
        }
        
        public static MySettings Default {
            get {
                return defaultInstance;
            }
        }
    }
}
