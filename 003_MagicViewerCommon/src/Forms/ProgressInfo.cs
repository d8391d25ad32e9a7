/*
 * Carries one progress update from the worker Action to ProgressForm.Report, where State decides
 * between closing the form and refreshing its bar and labels.
 */
namespace MagicViewerCommon.Forms
{
    public class ProgressInfo
    {
        public enum ProgressState
        {
            Working,
            Completed,
            Cancelled
        }

        public ProgressState State { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Message2 { get; set; }
        public string Details { get; set; }
        public int Value { get; set; }
    }
}
