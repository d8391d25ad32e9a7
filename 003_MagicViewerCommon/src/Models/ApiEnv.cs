using System;
using System.Linq;

namespace MagicViewerCommon.Models
{
    /// <summary>
    /// APIサーバの環境（APP_ENVで選ぶ）。エンドポイントのURLを組み立てる
    /// </summary>
    public abstract class ApiEnv
    {
        /// <summary>
        /// アカウント・教材APIのルート
        /// </summary>
        protected abstract string ApiBaseUrl { get; }

        /// <summary>
        /// SDB（ログイン）のルート
        /// </summary>
        protected abstract string StdbBaseUrl { get; }

        /// <summary>
        /// 検索APIのルート（プロキシの転送先）
        /// </summary>
        public abstract string StdbSearchBaseUrl { get; }

        /// <summary>
        /// 教材APIのトークン取得に使う秘密鍵
        /// </summary>
        public abstract string SecretKey { get; }

        /// <summary>
        /// Null becomes an empty path or query segment instead of throwing.
        /// </summary>
        private static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// The account id is escaped, so ids containing '/' or '?' stay one path segment.
        /// </summary>
        private string Account(string accountId)
        {
            return ApiBaseUrl + "/accounts/" + Escape(accountId);
        }

        public string GetAccountTokenEndPoint(string accountId)
        {
            return Account(accountId) + "/token";
        }

        public string GetAccountInfoEndPoint(string accountId, string token)
        {
            // The token goes in the query string, so it is escaped as well.
            return Account(accountId) + "?token=" + Escape(token);
        }

        public string GetProductListEndPoint(string accountId, string token)
        {
            return Account(accountId) + "/products?token=" + Escape(token);
        }

        public string GetAccountBookChaptersEndPoint(string accountId)
        {
            return Account(accountId) + "/books/chapters";
        }

        public string GetAccountBookDownloadEndPoint(string accountId, string productId, string bookId)
        {
            return Account(accountId) + "/products/" + Escape(productId) + "/books/" + Escape(bookId) + "/download";
        }

        public string GetBookTokenEndPoint()
        {
            return ApiBaseUrl + "/books/token";
        }

        public string GetBookInfoEndPoint(string bookId)
        {
            return ApiBaseUrl + "/books/" + Escape(bookId);
        }

        public string GetBooksInfoEndPoint(string[] bookIds)
        {
            // Each id is escaped before joining, so commas remain only as separators. ["a b","c"]
            // gives "ids=a%20b,c".
            return ApiBaseUrl + "/books?ids=" + string.Join(",", bookIds.Select(Escape));
        }

        public string GetBookUpdateEndPoint(string bookId)
        {
            return ApiBaseUrl + "/books/" + Escape(bookId) + "/update";
        }

        public string GetRenkeiJsonEndPoint(string renkeiId)
        {
            // The version JSON is fetched through the same route as any other connected file.
            return GetRenkeiFileEndPoint(renkeiId, Config.RenkeiVersionJsonFileName);
        }

        public string GetRenkeiFileEndPoint(string renkeiId, string fileName)
        {
            return ApiBaseUrl + "/renkei/" + Escape(renkeiId) + "/" + Escape(fileName);
        }

        public string GetExerciseCommonEndPoint(string exerciseId)
        {
            // The file name here is the fixed constant and is not escaped.
            return ApiBaseUrl + "/exercise/" + Escape(exerciseId) + "/" + Config.ExerciseCommonJsonFileName;
        }

        public string GetStdbTokenEndPoint()
        {
            return StdbBaseUrl + "/login";
        }
    }

    /// <summary>
    /// データ環境
    /// </summary>
    public class ApiDataEnv : ApiEnv
    {
        /// <summary>
        /// Each environment must supply all four values. Endpoint paths are appended to these
        /// roots.
        /// </summary>
        protected override string ApiBaseUrl => "https://api.data.textreader.example/v1";
        protected override string StdbBaseUrl => "https://stdb.data.textreader.example";
        public override string StdbSearchBaseUrl => "https://search.data.textreader.example";
        public override string SecretKey => "DATA_SECRET_KEY_PLACEHOLDER";
    }

    /// <summary>
    /// ステージング環境
    /// </summary>
    public class ApiStagingEnv : ApiEnv
    {
        protected override string ApiBaseUrl => "https://api.stg.textreader.example/v1";
        protected override string StdbBaseUrl => "https://stdb.stg.textreader.example";
        public override string StdbSearchBaseUrl => "https://search.stg.textreader.example";
        public override string SecretKey => "STG_SECRET_KEY_PLACEHOLDER";
    }

    /// <summary>
    /// 開発環境（このパソコンの教材サーバ代替 stubs/TextbookServer）
    /// </summary>
    public class ApiDevelopmentEnv : ApiEnv
    {
        /// <summary>
        /// All roots point at one local server and differ only by path, so the stub must serve /v1,
        /// /stdb and /search.
        /// </summary>
        private const string LocalServer = "http://localhost:8090";
        protected override string ApiBaseUrl => LocalServer + "/v1";
        protected override string StdbBaseUrl => LocalServer + "/stdb";
        public override string StdbSearchBaseUrl => LocalServer + "/search";
        public override string SecretKey => "dev-secret-key";
    }

    /// <summary>
    /// 本番環境
    /// </summary>
    public class ApiProductionEnv : ApiEnv
    {
        protected override string ApiBaseUrl => "https://api.textreader.example/v1";
        protected override string StdbBaseUrl => "https://stdb.textreader.example";
        public override string StdbSearchBaseUrl => "https://search.textreader.example";
        public override string SecretKey => "PRD_SECRET_KEY_PLACEHOLDER";
    }
}
