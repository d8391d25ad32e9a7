/*
 * Two immutable progress payloads: one for copying, carrying a file name plus percentage and byte
 * counts, and one for fetching, carrying only percentage and byte counts. Each value is fixed by
 * the constructor, because the setters are private.
 */
namespace MagicViewerCommon.Events
{
    /// <summary>
    /// Unlike the fetch variant, this class does not derive from System.EventArgs.
    /// </summary>
    public class CopyProgressChangedEventArgs
    {
        public CopyProgressChangedEventArgs(string fileName, int progressPercentage, long bytesReceived, long totalBytesToReceive)
        {
            this.FileName = fileName;
            this.ProgressPercentage = progressPercentage;
            this.BytesReceived = bytesReceived;
            this.TotalBytesToReceive = totalBytesToReceive;
        }

        public string FileName { get; private set; }

        public int ProgressPercentage { get; private set; }

        public long BytesReceived { get; private set; }

        public long TotalBytesToReceive { get; private set; }
    }

    public class FetchProgressChangedEventArgs : System.EventArgs
    {
        /// <summary>
        /// The percentage is stored as given; nothing here checks it against the byte counts.
        /// </summary>
        public FetchProgressChangedEventArgs(int progressPercentage, long bytesReceived, long totalBytesToReceive)
        {
            this.ProgressPercentage = progressPercentage;
            this.BytesReceived = bytesReceived;
            this.TotalBytesToReceive = totalBytesToReceive;
        }

        public int ProgressPercentage { get; private set; }

        public long BytesReceived { get; private set; }

        public long TotalBytesToReceive { get; private set; }
    }
}
