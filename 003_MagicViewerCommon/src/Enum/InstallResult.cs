/*
 * Install outcomes numbered 0 to 3; Cancel and Error restate their implicit values.
 */
namespace MagicViewerCommon.Enum
{
    public enum InstallResult
    {
        Success,
        Skip,
        Cancel = 2,
        Error = 3
    }
}
