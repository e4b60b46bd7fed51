namespace Rdp.Shared;

/// <summary>The "files" data channel as FileTransferManager uses it.</summary>
public interface IFileChannel
{
    bool FileChannelReady { get; }
    ulong FileBufferedAmount { get; }
    void SendFile(byte[] data);
}
