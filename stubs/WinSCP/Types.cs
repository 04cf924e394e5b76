// Stand-in for the WinSCP .NET assembly (WinSCPnet): the option, result, event and exception types the file
// transfer tab uses; Session.cs does the real work through SSH.NET (SCP, SFTP) and FluentFTP (FTP).
using System;
using System.Collections.Generic;

namespace WinSCP
{
    /// <summary>
    /// Only three protocols exist here, and Scp comes first, so an unset SessionOptions.Protocol is
    /// Scp in this stub. In WinSCP, Sftp is the default and Webdav and S3 also exist.
    /// </summary>
    public enum Protocol { Scp, Sftp, Ftp }

    public sealed class SessionOptions
    {
        public Protocol Protocol { get; set; }
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool GiveUpSecurityAndAcceptAnySshHostKey { get; set; }
        public int PortNumber { get; set; }
        public string SshPrivateKeyPath { get; set; }
    }

    public sealed class TransferOptions
    {
        public bool PreserveTimestamp { get; set; } = true;
    }

    public sealed class RemoteFileInfo
    {
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public bool IsDirectory { get; internal set; }
        public DateTime LastWriteTime { get; internal set; }
        public long Length { get; internal set; }
    }

    public sealed class RemoteDirectoryInfo
    {
        public List<RemoteFileInfo> Files { get; } = new List<RemoteFileInfo>();
    }

    public sealed class SessionRemoteException : Exception
    {
        public SessionRemoteException(string message, Exception inner = null) : base(message, inner) { }
    }

    public sealed class FailedEventArgs : EventArgs
    {
        public Exception Error { get; internal set; }
    }

    public sealed class TransferEventArgs : EventArgs
    {
        public Exception Error { get; internal set; }
    }

    public sealed class FileTransferProgressEventArgs : EventArgs
    {
        public string FileName { get; internal set; }
        public double FileProgress { get; internal set; }
        public double OverallProgress { get; internal set; }
    }

    public sealed class OutputDataReceivedEventArgs : EventArgs
    {
        public string Data { get; internal set; }
    }
}
