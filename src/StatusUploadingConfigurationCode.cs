/*
 * Byte codes for the configuration upload status, running from DefaultConfiguration at 0 to
 * InProgress at 3.
 */
namespace Protocols
{
    internal enum StatusUploadingConfigurationCode : byte
    {
        DefaultConfiguration,
        WorkConfiguration,
        Uploaded,
        InProgress
    }
}
