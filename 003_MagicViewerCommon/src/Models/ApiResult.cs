using System.Net;

namespace MagicViewerCommon.Models
{
    /// <summary>
    /// APIの結果（JSON か、ダウンロードしたファイルのパス）
    /// </summary>
    public class ApiResult
    {
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// Callers must check the runtime type, since this can be parsed JSON or a downloaded
        /// file's path.
        /// </summary>
        public object Data { get; }

        public ApiResult(HttpStatusCode statusCode, object data)
        {
            StatusCode = statusCode;
            Data = data;
        }
    }
}
