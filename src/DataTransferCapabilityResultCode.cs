/*
 * Byte result codes for a data transfer capability check, running from Ready at 0 to
 * ExceedingMaxSize at 4.
 */
namespace Protocols
{
    internal enum DataTransferCapabilityResultCode : byte
    {
        Ready,
        NotReady,
        NotSupport,
        BadHW,
        ExceedingMaxSize
    }
}
