namespace RallaRia.Core.Messaging.Mfm.Messages
{
    /// <summary>
    /// The command byte of an MFM sync frame.
    /// </summary>
    public enum MfmSyncCommandType : byte
    {
        Version = 1,
        UploadFileName = 2,
        UploadFileData = 3
    }
}
