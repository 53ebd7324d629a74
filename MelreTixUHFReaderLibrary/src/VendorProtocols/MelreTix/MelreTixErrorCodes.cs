/*
 * Declares five internal enums of negative integer codes, one general and one for each of TCP,
 * RS232 and CAN; no value appears in more than one enum.
 */
namespace ZentaVan.Library.VendorProtocols.MelreTix
{
    internal enum MelreTixErrorCodes
    {
        EmptyResponse = -201
    }

    internal enum MelreTixTcpCommandResponseErrorCodes
    {
        Disconnected = -94
    }

    internal enum MelreTixRs232CommandResponseErrorCodes
    {
        ResponseTimeout = -93
    }

    internal enum MelreTixCanCommandResponseErrorCodes
    {
        GenericError = -190,
        Disconnected = -191,
        TusTimeout = -193,
        TusReadError = -196,
        TusUnknownError = -197
    }
}
