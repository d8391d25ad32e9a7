using System;

namespace MagicViewerCommon.Models
{
    /// <summary>
    /// APIのアクセストークン
    /// </summary>
    public class ApiToken
    {
        public string Bearer { get; set; }

        public DateTime CreatedDateTime { get; set; }

        /// <summary>
        /// 有効な残り時間（秒）
        /// </summary>
        public long RemainingTime { get; set; }

        public DateTime ExpireDateTime
        {
            get
            {
                // This is recomputed on every read. A token created at 10:00:00 with 3600 seconds
                // left expires at 11:00:00.
                return CreatedDateTime.AddSeconds(RemainingTime);
            }
        }
    }
}
