/*
 * Distinct failure kinds for MFM connections, responses, checksums and sync.
 */
namespace RallaRia.Core.Messaging.Mfm.Errors
{
    public enum ErrorId
    {
        /// <summary>
        /// With no explicit values these number from 0 in order, so reordering changes stored or
        /// compared values.
        /// </summary>
        ConnectionTimeoutError,
        NoAddressFoundError,
        UnknownConnectionError,
        InvalidSoftwareResponseError,
        InvalidResponseError,
        InvalidChecksumError,
        NoResponseReceivedError,
        UnknownSyncError
    }
}
