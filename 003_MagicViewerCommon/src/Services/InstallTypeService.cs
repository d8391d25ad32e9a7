using System.IO;

namespace MagicViewerCommon.Services
{
    /// <summary>
    /// インストール種別
    /// </summary>
    public class InstallTypeService
    {
        /// <summary>
        /// インストール種別のファイルを読み込んで Config.InstallType に設定する（ないときはユーザー）
        /// </summary>
        public void LoadInstallType()
        {
            var installType = Config.InstallTypeUser;
            if (File.Exists(Config.InstallTypeFilePath))
            {
                var value = File.ReadAllText(Config.InstallTypeFilePath).Trim();
                if (value == Config.InstallTypeCommon)
                {
                    installType = Config.InstallTypeCommon;
                }
            }
            Config.InstallType = installType;
        }
    }
}
