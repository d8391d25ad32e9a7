// Book, download, cooperation and exercise endpoints of the textbook server's replacement.
using System.Net;

namespace TextbookServer
{
    partial class Program
    {
        private static bool BookApi(HttpListenerContext context, string path, string body)
        {
            return false;
        }
    }
}
