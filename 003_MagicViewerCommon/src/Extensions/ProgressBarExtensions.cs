using System;
using System.Windows.Forms;

namespace MagicViewerCommon.Extensions
{
    public static class ProgressBarExtensions
    {
        /// <summary>
        /// アニメーションを待たずに値を表示する（一度先まで進めてから戻す）
        /// </summary>
        public static void SetValue(this ProgressBar progressBar, int value)
        {
            // The value is clamped into range first, so 150 with Maximum 100 becomes 100.
            value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, value));
            // At Maximum there is no higher value to step to, so it is set directly.
            if (value < progressBar.Maximum)
            {
                progressBar.Value = value + 1;
            }
            progressBar.Value = value;
        }
    }
}
