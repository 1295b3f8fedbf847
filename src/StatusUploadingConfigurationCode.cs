namespace Protocols
{
    internal enum StatusUploadingConfigurationCode : byte
    {
        /// <summary>
        /// Values run 0 to 3 in declaration order; the order is the byte sent.
        /// </summary>
        DefaultConfiguration,
        WorkConfiguration,
        Uploaded,
        InProgress
    }
}
