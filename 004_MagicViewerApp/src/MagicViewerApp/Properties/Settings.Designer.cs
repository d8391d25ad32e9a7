namespace MagicViewerApp.Properties
{
    // このクラスは Settings クラスでイベントを処理するために、
    // Visual Studio のセッティング デザイナで自動生成されました。
    internal sealed class Settings {
        
        public Settings() {
        }
        
        private void SettingChangingEventHandler(object sender, System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }
    }
}
