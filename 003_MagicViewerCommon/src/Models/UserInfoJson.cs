/*
 * Models the local user registry, installed-product entitlements and the login session.
 * UserInfoJson is read with FromJson and changed by RemoveUser or AddInstallPriviledge, each of
 * which writes the whole registry back through SaveToFile. UserSession is a single lazily created
 * instance. It loads its state from the session file on first access and keeps memory and file in
 * step through Save and Delete.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MagicViewerCommon.Models
{
    public class User
    {
        /// <summary>
        /// ユーザー名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// ユーザーディレクトリの名前
        /// </summary>
        public string DirName { get; set; }

        public string AccountId { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// ユーザーディレクトリのパス
        /// </summary>
        public string DirectoryPath => Path.Combine(Config.UserAppDBPath, DirName);

        /// <summary>
        /// Only the name and the directory name are written. AccountId and Password are not part of
        /// this JSON.
        /// </summary>
        public JToken ToJson()
        {
            return new JObject
            {
                ["name"] = Name,
                ["dir_name"] = DirName,
            };
        }

        /// <summary>
        /// A missing key leaves the matching property null.
        /// </summary>
        public static User FromJson(JToken json)
        {
            return new User
            {
                Name = json.Value<string>("name"),
                DirName = json.Value<string>("dir_name"),
            };
        }
    }

    public class UserInfoJson
    {
        /// <summary>
        /// 現在選択しているユーザー
        /// </summary>
        public User SelectedUser { get; set; }

        /// <summary>
        /// ユーザーのリスト
        /// </summary>
        public List<User> Users { get; set; }

        public string InstallVersion { get; set; }

        public string LatestVersion { get; set; }

        public List<DBProduct> Products { get; set; }

        public static UserInfoJson FromJson(JToken json)
        {
            return new UserInfoJson
            {
                SelectedUser = User.FromJson(json["select"]),
                Users = json["users"].Select(user => User.FromJson(user.First)).ToList(),
                InstallVersion = json["system_version"].Value<string>("install_version"),
                LatestVersion = json["system_version"].Value<string>("latest_version"),
                Products = json["products"] != null ? json["products"].Select(product => DBProduct.FromJson(product)).ToList() : new List<DBProduct>()
            };
        }

        /// <summary>
        /// 指定したユーザーディレクトリ名でユーザーを探して削除する
        /// </summary>
        /// <returns>ユーザーが見つかったらtrue</returns>
        public bool RemoveUser(string dirName)
        {
            // Removes the first user with that directory name and saves immediately. When nothing
            // matches, nothing is saved.
            User user = Users.FirstOrDefault(u => u.DirName == dirName);

            if (user == null)
            {
                return false;
            }

            Users.Remove(user);
            SaveToFile();

            return true;
        }

        public DBProduct GetDBProduct(string productId)
        {
            return Products.FirstOrDefault(product => product.Id == productId);
        }

        public bool HasInstallPriviledge(ProductJson productJson)
        {
            // A product with no entry has no privilege. When the entry exists, the expiry decides.
            var product = Products.FirstOrDefault(p => p.Id == productJson.Product.Id);
            if (product == null)
            {
                return false;
            }

            // An expiry that cannot be decoded to a value is treated as never expiring. The decoded
            // value is local time and is compared against local DateTime.Now.
            var utcExpireTime = Utils.DecodeExpireDatetime(product.Exp);
            if (utcExpireTime.HasValue)
            {
                return utcExpireTime > DateTime.Now;
            }

            return true;
        }

        public void AddInstallPriviledge(string productId, string expire, string groupNo, string nendo)
        {
            // For a new product the given expiry, group number and year are stored. For an
            // existing one only Exp can change.
            var product = Products.FirstOrDefault(p => p.Id == productId);

            // DBユーザー情報がなければ
            if (product == null)
            {
                // DBユーザー情報を新規に追加する
                Products.Add(new DBProduct
                {
                    Id = productId,
                    GroupNo = groupNo,
                    Nendo = nendo,
                    Exp = expire
                });
            }
            else
            {
                // 有効期限の指定がなければ無期限に設定する
                if (string.IsNullOrEmpty(expire))
                {
                    product.Exp = "";
                }
                // DBユーザー情報の有効期限が指定されていれば
                else if (!string.IsNullOrEmpty(product.Exp))
                {
                    // 双方を比較して、より後の日付であれば
                    var milliSecondsDBUser = Utils.DecodeExpireDatetime(product.Exp);
                    var milliSecondsProduct = Utils.DecodeExpireDatetime(expire);
                    if (milliSecondsDBUser > milliSecondsProduct)
                    {
                        // 再セットしない
                        return;
                    }
                }

                // Reached for an empty new expiry, for a stored expiry that is empty, and when the
                // new date is not earlier. The value is stored exactly as given.
                product.Exp = expire;
            }

            SaveToFile();
        }

        public void SaveToFile()
        {
            File.WriteAllText(Config.DBUserInfoJsonFilePath, this.ToString());
        }

        public override string ToString()
        {
            JObject json = new JObject();
            {
                // SelectedUser must be set before saving.
                json["select"] = SelectedUser.ToJson();

                JObject usersJson = new JObject();
                foreach (User user in Users)
                {
                    usersJson[user.DirName] = user.ToJson();
                }
                json["users"] = usersJson;

                JObject systemVersionJson = new JObject
                {
                    ["install_version"] = InstallVersion,
                    ["latest_version"] = LatestVersion,
                };
                json["system_version"] = systemVersionJson;

                JObject productsJson = new JObject();
                foreach (DBProduct product in Products)
                {
                    JObject productJson = new JObject
                    {
                        ["nendo"] = product.Nendo,
                        ["groupno"] = product.GroupNo,
                        ["exp"] = product.Exp
                    };
                    // Products are keyed by Id, so entries with the same Id collapse to the last
                    // one.
                    productsJson[product.Id] = productJson;
                }
                json["products"] = productsJson;
            }

            return json.ToString();
        }
    }

    public class UserSession
    {
        private static UserSession _instance;
        public User LoginUser { get; set; }

        public string Token { get; set; }

        public string StdbToken { get; set; }

        public bool IsLoggedIn { get; set; }

        public bool IsSocialLogin
        {
            get
            {
                // True only for a user with an account id and no password.
                return LoginUser != null && !string.IsNullOrEmpty(LoginUser.AccountId) && string.IsNullOrEmpty(LoginUser.Password);
            }
        }

        private UserSession()
        {
        }

        public static UserSession Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new UserSession();
                    // Load runs once, when the instance is first created. After that, state
                    // changes only through Save, Delete or an explicit Load.
                    _instance.Load();
                }
                return _instance;
            }
        }

        public void Save(User user, ApiToken token, string stdbToken = "")
        {
            LoginUser = user;
            IsLoggedIn = true;
            // token must be non-null, since its Bearer value is read both here and for the file.
            Token = token.Bearer;
            StdbToken = stdbToken;
            var jo = new JObject
            {
                ["account_id"] = LoginUser.AccountId,
                ["password"] = LoginUser.Password,
                ["token"] = token.Bearer,
                ["stdbToken"] = stdbToken
            };
            // The JSON is passed through Utils.EncryptString before writing, and Load reverses it
            // with DecryptString and StringToJson.
            File.WriteAllText(Config.UserSessionDataPath, Utils.EncryptString(jo.ToString()));
        }

        public void Delete()
        {
            // The file is removed before memory is reset. LoginUser becomes null here, whereas
            // Load leaves an empty User.
            Utils.SafeDeleteFile(Config.UserSessionDataPath);
            LoginUser = null;
            IsLoggedIn = false;
            Token = "";
            StdbToken = "";
        }

        public void Load()
        {
            // Each call replaces LoginUser with a fresh User. Only the account id and password are
            // restored, and Name and DirName stay null.
            LoginUser = new User();
            if (File.Exists(Config.UserSessionDataPath))
            {
                var jo = Utils.StringToJson(Utils.DecryptString(File.ReadAllText(Config.UserSessionDataPath)));
                // When the content cannot be turned into JSON, execution falls through to the
                // logged-out defaults below.
                if (jo != null)
                {
                    IsLoggedIn = true;
                    LoginUser.AccountId = jo.Value<string>("account_id");
                    LoginUser.Password = jo.Value<string>("password");
                    Token = jo.Value<string>("token");
                    // A missing "stdbToken" key becomes an empty string.
                    StdbToken = jo.Value<string>("stdbToken") ?? "";

                    return;

                }
            }

            IsLoggedIn = false;
            Token = "";
            StdbToken = "";
            LoginUser.AccountId = "";
            LoginUser.Password = "";
        }
    }
}
