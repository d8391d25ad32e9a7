using MagicViewerCommon.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;

namespace MagicViewerCommon.Models
{
    /// <summary>
    /// 共有削除用データ
    /// 
    /// 引き継ぎ削除じゃなくて共有削除なので期限が切れてないといけないが、それはJsonから引いた直前で一応チェックする
    /// </summary>
    public static class DeleteFile
    {
        /// <summary>
        /// delete_fileのJsonの配列部分
        /// </summary>
        public static List<JToken> JsonList { get; set; } = new List<JToken>();
    }
}
