using System.Collections.Generic;

namespace MagicViewerCommon.Models
{
    /// <summary>
    /// books.iniに使うファイルを扱うクラス
    /// 
    /// </summary>
    public static class IniFile
    {
        /// <summary>
        /// books.iniの情報を
        /// Key -> 値
        /// Value -> 行番号とかそういう
        /// に格納していったリスト
        /// 
        /// Sectionについてはゴミなので考えなくていい
        /// </summary>
        public static List<KeyValuePair<string, string>> InstallSectionDataList { get; set; }
    }
}
