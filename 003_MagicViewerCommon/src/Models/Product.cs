/*
 * Turns product JSON into models. DBProduct.FromJson reads a JProperty whose name is the product
 * id and whose value holds nendo, groupno and an expiry under "exp" or "expire_at".
 * Product.FromJson reads id, group number and year from a flat object and sets no expiry.
 * FromChapterProductJson reads only the id and an expiry reshaped through
 * Utils.EncodeExpireDatetime. ProductJson pairs one Product with the list of book ids it covers.
 */
using MagicViewerCommon.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MagicViewerCommon.Models
{
    public class DBProduct
    {
        public string Id { get; set; }
        public string Nendo { get; set; }
        public string GroupNo { get; set; }
        public string Exp { get; set; }

        /// <summary>
        /// Json(or DB)からインスタンスを作る
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static DBProduct FromJson(JToken json)
        {
            // productsのみ、expireで書かれているが、ほかではexpで書かれているので
            // 入る方expで入れる
            string exp = "";
            // "expire_at" is checked after "exp", so it wins when both exist; with neither, Exp
            // stays "".
            if(json.First.Value<string>("exp") != null)
            {
                exp = json.First.Value<string>("exp");
            }
            if(json.First.Value<string>("expire_at") != null)
            {
                exp = json.First.Value<string>("expire_at");
            }
            return new DBProduct()
            {
                Id = (json as JProperty).Name,
                Nendo = json.First.Value<string>("nendo"),
                GroupNo = json.First.Value<string>("groupno"),
                Exp = exp
            };
        }
    }

    /// <summary>
    /// CKから送られてくるProductのJSONデータ
    /// 
    /// バリエーション
    /// ========================================================================
    /// チャプターあり：Chapter -> GitApi -> UserInfo -> Api(Post)
    /// 
    /// {
    ///     "products": {
    ///         "0270661" :
    ///         {
    ///             "book_id" : "094253",
    ///             "exp" : "2019/06/30",
    ///             "group_no" : "10191",
    ///             "nendo" : "2019"
    ///         },
    ///         ...,
    ///         "0270692" :
    ///         {
    ///             "book_id" : "094232",
    ///             "exp" : "2019/06/30",
    ///             "group_no" : "10182",
    ///             "nendo" : "2019"
    ///         }
    ///     }
    /// }
    /// 
    /// ========================================================================
    /// チャプターなし：CK -> gitApi -> Order（Post中にログインとかやって ->ここに来る）
    ///     "products" : [
    ///         {
    ///             "book_id" : "131894",
    ///             "expire_at" : "2020/9/30",
    ///             "group_no" : "10",
    ///             "nendo" : "2020",
    ///             "product_id" : "0700279"
    ///         },
    ///         ...,
    ///         {
    ///             "book_id" : "143483"
    ///             "expire_at" : "2021/2/28",
    ///             "group_no" : "14",
    ///             "nendo" : "2020",
    ///             "product_id" :  "0700281",
    ///         }
    ///      ]
    /// </summary>
    public class Product
    {
        /// <summary>
        /// バリエーション(
        ///     チャプターをなしにした場合に違う名前称になる
        ///     version4ではproduts化されているけど、
        ///     Chapterなしバージョンではproductになっている。
        /// )
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 書かれているグループ番号
        /// </summary>
        public string GroupNo { get; set; }

        /// <summary>
        /// 有効年度
        /// </summary>
        public string Nendo { get; set; }

        /// <summary>
        /// 有効期限(
        ///     チャプターなしにするとMailのみでDecで期限を持っている
        ///     ここはJsonを受けて直後はstring、DBに渡すときはJTokenになる
        ///     古いコードだと期限切れの処理もここに含まれている
        ///     届くJsonだと"exp"と"expire_at"で異なっている。
        /// )
        /// 
        /// </summary>
        public string Exp { get; set; }

        /// <summary>
        /// Reads product_id, group_no and nendo directly from json; Exp is left null.
        /// </summary>
        public static Product FromJson(JToken json)
        {
            return new Product()
            {
                Id = json.Value<string>("product_id"),
                GroupNo = json.Value<string>("group_no"),
                Nendo = json.Value<string>("nendo")
            };
        }

        public static Product FromChapterProductJson(JToken json)
        {
            // A null or empty expire_at gives "". Otherwise the characters at positions 8-9, 0-1
            // and 3-4 are passed in that order to EncodeExpireDatetime, so a string shorter than
            // 10 characters throws ArgumentOutOfRangeException.
            string expire_at = json.Value<string>("expire_at");

            //Json->DBProudctに渡すときは有効期限の形式を変えて渡す
            return new Product()
            {
                Id = json.Value<string>("product_id"),
                Exp = string.IsNullOrEmpty(expire_at) ? "" : Utils.EncodeExpireDatetime(
                    expire_at.Substring(8, 2),
                    expire_at.Substring(0, 2),
                    expire_at.Substring(3, 2)
                    )
            };
        }
    }

    /// <summary>
    /// Links one Product to the ids of the books it contains.
    /// </summary>
    public class ProductJson
    {
        /// <summary>
        /// 各製品の情報
        /// このクラスを作ったタイミングではすでにチャプターあり・なしの場合で意味は同じだが形式が異なる。
        /// 具体的にはこのクラスをつくるタイミングでproductsというキーはclearsしている
        /// </summary>
        public Product Product { get; set; }

        /// <summary>
        /// この製品に含まれている教材一覧
        /// </summary>
        public List<string> Books { get; set; }
    }
}
