/*
 * Collects a three-part serial number, checks it, and decodes a group number, a Nendo value and an
 * encoded expiry from it for the caller to read after the dialog returns OK. OkButton_Click does
 * the parsing. It then maps GroupNo and Nendo to a product through the user info loaded by
 * _userService.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using MagicViewerCommon.Services;
using JudgeInfoLib;

namespace MagicViewerCommon.Forms
{
    public partial class SerialNumberUpdateForm : BaseForm
    {
        public string ProductId { get; set; }
        public string Nendo { get; set; }
        public string GroupNo { get; set; }
        public string EncodedExpireDate;
        public UserService _userService = new UserService();
        public SerialNumberUpdateForm()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            NeoSerialNumber snHelper = new NeoSerialNumber();
            string[] serialNumber = new string[] { SerialNumberText1.Text, SerialNumberText2.Text, SerialNumberText3.Text };
            if (serialNumber.Any(number => string.IsNullOrEmpty(number)))
            {
                Utils.ShowErrorMessage("シリアルナンバーを入力して下さい。", "エラー");
                return;
            }

            // The substring reads below run only after this check passes.
            if (!snHelper.IsInputSerialNumberValid(serialNumber))
            {
                Utils.ShowErrorMessage("シリアルナンバーが正しくありません。" + Environment.NewLine + "入力内容が正しいか確認してください。" + Environment.NewLine + "※よくある入力ミス" + Environment.NewLine + "・全角文字で入力（シリアルナンバーは半角の英数字のみ）", "エラー");
                return;
            }

            GroupNo = serialNumber[0].Substring(0, 2);
            Nendo = serialNumber[0].Substring(2, 2);
            var month = serialNumber[1].Substring(4, 2);
            var lastDay = serialNumber[1].Substring(6, 1);
            // The single character at index 6 of the second part becomes two digits. A, B and C
            // give 10, 11 and 12, and any other character is prefixed with 0, so 7 becomes 07.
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

            ProductId = GetProductIdByGroupNoAndNendo(GroupNo, Nendo);
            // When no product matches, the dialog still returns OK, with ProductId empty and
            // EncodedExpireDate left unchanged, so the caller must check ProductId.
            if (string.IsNullOrEmpty(ProductId))
            {
                DialogResult = DialogResult.OK;
                return;
            }
            try
            {
                // Only when both values are 00 does the result stay an empty string. A month of 00
                // with a nonzero day still goes through EncodeExpireDatetime.
                if (month == "00" && lastDay == "00")
                {
                    //Lifetime, there is no expireDate
                    EncodedExpireDate = "";
                }
                else
                {
                    EncodedExpireDate = Utils.EncodeExpireDatetime(month, lastDay);
                }
                DialogResult = DialogResult.OK;
            }
            catch (Exception exc)
            {
                // An encoding failure shows its message and leaves DialogResult unset, so the
                // dialog stays open for another try.
                Utils.ShowErrorMessage(exc.Message, "エラー");
            }
        }

        private string GetProductIdByGroupNoAndNendo(string groupNo, string nendo)
        {
            // Returns the Id of the first product that matches both values, or an empty string
            // when none matches.
            var product = _userService.LoadUserInfoJson().Products.FirstOrDefault(p => p.GroupNo == groupNo && p.Nendo == nendo);
            if (product != null)
            {
                return product.Id;
            }
            return "";
        }
    }
}
