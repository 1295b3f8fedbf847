/*
 * Byte codes for the kinds of additional data block; each of the first five kinds has a matching
 * Confirm kind.
 */
namespace Protocols
{
    internal enum AdditionDataBlockType : byte
    {
        /// <summary>
        /// Numbering starts at 1, so 0 has no name here, and StatusUploadingConfiguration comes out
        /// as 13.
        /// </summary>
        DataTransferCapability = 1,
        Configuration,
        Firmware,
        Command,
        CanFilters,
        ConfirmConfiguration,
        ConfirmFirmware,
        ConfirmCommand,
        ConfirmCanFilters,
        ConfirmDataTransferCapability,
        NotificationForServer,
        RequestOfStatusUploadingConfiguration,
        StatusUploadingConfiguration

    }
}
