using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ConfigDataStoreService.Properties
{
    [CompilerGenerated]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.13.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("0")]
        public int MaxWorkerThreads => (int)this["MaxWorkerThreads"];

        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("50")]
        public int MinWorkerThreads => (int)this["MinWorkerThreads"];

        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("50")]
        public int MinPortCompletionThreads => (int)this["MinPortCompletionThreads"];

        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("0")]
        public int MaxPortCompletionThreads => (int)this["MaxPortCompletionThreads"];

        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("True")]
        public bool UseMigratedBlob => (bool)this["UseMigratedBlob"];

        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("True")]
        public bool SwaggerEnabled => (bool)this["SwaggerEnabled"];

        private void SettingChangingEventHandler(object sender, SettingChangingEventArgs e)
        {
        }

        private void SettingsSavingEventHandler(object sender, CancelEventArgs e)
        {
        }
    }
}
