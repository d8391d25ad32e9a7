using System.IO;
using MagicViewerCommon.Models;

namespace MagicViewerCommon.Services
{
    /// <summary>
    /// ユーザー情報とログイン
    /// </summary>
    public class UserService
    {
        /// <summary>
        /// user_info.jsonを読み込む。ないか空なら既定の内容で作成する
        /// </summary>
        public UserInfoJson LoadUserInfoJson()
        {
            var json = File.Exists(Config.DBUserInfoJsonFilePath) ? Utils.LoadJsonFile(Config.DBUserInfoJsonFilePath) : null;
            if (json == null || !json.HasValues)
            {
                Utils.CreateDefaultUserInfoJson();
                json = Utils.LoadJsonFile(Config.DBUserInfoJsonFilePath);
            }
            return UserInfoJson.FromJson(json);
        }

        public User GetSelectedUser()
        {
            return LoadUserInfoJson().SelectedUser;
        }

        /// <summary>
        /// アカウントでログインし、セッションを保存する
        /// </summary>
        public ApiToken Login(string accountId, string password)
        {
            return ApiClientService.Instance.GetAccountToken(new User { AccountId = accountId, Password = password });
        }

        public string LoginStdb(string accountId, string password)
        {
            return ApiClientService.Instance.GetStdbToken(new User { AccountId = accountId, Password = password });
        }

        public string LoginStdbSocial(string accountId, string token)
        {
            return ApiClientService.Instance.GetStdbTokenSocial(new User { AccountId = accountId }, token);
        }
    }
}
