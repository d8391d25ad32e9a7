using System.Net.Http;

namespace MagicViewerCommon.Extensions
{
    public static class HttpContentExtensions
    {
        public static string ReadAsString(this HttpContent content)
        {
            // This blocks the calling thread until the whole body has been read.
            return content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}
