/*
 * Groups the data for one install or update operation into settable properties. These are the
 * user, whether the operation is an install or an update, whether the target is a textbook,
 * contents or set, the opened sdb zip, the DB and per-book JSON models, and the collected products
 * and textbooks. Products starts as an empty list, while TextbookPartList and ContentPartList
 * start null until assigned.
 */
using ICSharpCode.SharpZipLib.Zip;
using MagicViewerCommon;
using MagicViewerCommon.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MagicViewerCommon.Models
{
    public class InstallContext
    {
        public enum ProcessTypeEnum
        {
            Install,
            Update
        }
        public enum BookTypeEnum
        {
            Textbook,
            Contents,
            Set
        }

        // 管理者ログインしてるユーザーの情報
        public User InstallUser { get; set; }

        // ダウンロードに使うやつ
        public ProcessTypeEnum ProcessType { get; set; }

        //「教材」もしくは「演習問題」
        public BookTypeEnum BookType { get; set; }

        // sdbファイルの情報
        public ZipFile SdbFile { get; set; }

        // データベースに登録・更新する情報のcontainerだったものを
        // configのパスに置いておいてインストール時にダウンロード出来るようにしておこう
        // DB化(教材一覧)
        public DBTextbooksJson DBTextbooksJson { get; set; }

        // 教材個々の情報
        public TextbookJson TextbookJson { get; set; }

        public List<TextbookJson> TextbookJsonList { get; set; }

        public List<Product> Products { get; set; } = new List<Product>();

        public List<Textbook> Textbooks { get; set; }

        public string BookId { get; set; }

        public List<string> TextbookPartList { get; set; } = null;
        public List<string> ContentPartList { get; set; } = null;
    }
}
