/*
 * Enumerates API endpoints in three blank-line groups, numbered from zero in declaration order, so
 * reordering renumbers them.
 */
namespace MagicViewerCommon.Enum
{
    public enum ApiEndpoint
    {
        AccountToken,
        AccountInfo,
        ProductList,

        BookChapters,
        Download,
        DownloadStatus,

        BookToken,
        BookInfo,
        Update,
        UpdateStatus,
    }
}
