using System;
using System.Linq;
using System.Windows.Forms;
using MagicViewerCommon.Models;
using JudgeInfoLib;

namespace MagicViewerCommon.Forms
{
    /// <summary>
    /// インストール権のない製品をインストールするときのシリアルナンバー入力
    /// 入力したシリアルナンバーの団体番号・年度は製品（product.json）のものと一致しなければならない
    /// </summary>
    public partial class SerialNumberInputForm : BaseForm
    {
        private readonly ProductJson _productJson;
        public string Nendo { get; set; }
        public string GroupNo { get; set; }
        public string EncodedExpireDate;

        public SerialNumberInputForm(ProductJson productJson)
        {
            InitializeComponent();
            _productJson = productJson;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            NeoSerialNumber snHelper = new NeoSerialNumber();
            string[] serialNumber = new string[] { SerialNumberText1.Text, SerialNumberText2.Text, SerialNumberText3.Text };
            // An empty box stops the check before any validation or substring reads.
            if (serialNumber.Any(number => string.IsNullOrEmpty(number)))
            {
                Utils.ShowErrorMessage("シリアルナンバーを入力して下さい。", "エラー");
                return;
            }

            if (!snHelper.IsInputSerialNumberValid(serialNumber))
            {
                Utils.ShowErrorMessage("シリアルナンバーが正しくありません。" + Environment.NewLine + "入力内容が正しいか確認してください。", "エラー");
                return;
            }

            // 団体番号・年度・月・日の位置は SerialNumberUpdateForm と同じ
            var groupNo = serialNumber[0].Substring(0, 2);
            var nendo = serialNumber[0].Substring(2, 2);
            // The group number is the first two characters of part 1, and the year is the next
            // two.
            if (groupNo != _productJson.Product.GroupNo || nendo != _productJson.Product.Nendo)
            {
                Utils.ShowErrorMessage("入力されたシリアルナンバーはこの教材のものではありません。", "エラー");
                return;
            }
            // Month is characters 5–6 of part 2, and the day code is character 7.
            var month = serialNumber[1].Substring(4, 2);
            var lastDay = serialNumber[1].Substring(6, 1);
            // The day code maps A/B/C to 10/11/12 and a digit d to "0d", so "7" becomes "07".
            switch (lastDay)
            {
                case "A":
                    lastDay = "10";
                    break;
                case "B":
                    lastDay = "11";
                    break;
                case "C":
                    lastDay = "12";
                    break;
                default: //0-9
                    lastDay = "0" + lastDay;
                    break;
            }

            try
            {
                // A month and day of "00" both mean no expiry, stored as an empty string. The
                // properties are set only if encoding succeeds.
                EncodedExpireDate = (month == "00" && lastDay == "00") ? "" : Utils.EncodeExpireDatetime(month, lastDay);
                GroupNo = groupNo;
                Nendo = nendo;
                DialogResult = DialogResult.OK;
            }
            catch (Exception exc)
            {
                // On failure the dialog stays open so the user can correct the input.
                Utils.ShowErrorMessage(exc.Message, "エラー");
            }
        }
    }
}
