namespace VelmeVex.Model
{
    /// <summary>
    /// SSHv1 is 0: the view models treat the default value as a terminal protocol that takes a
    /// passphrase. NoFTProtocol stands for the file-transfer choice while WinSCP is missing.
    /// </summary>
    public enum ConnectionTypeEnum
    {
        SSHv1,
        SSHv2,
        Telnet,
        SCP,
        SFTP,
        FTP,
        NoFTProtocol
    }

    public enum AuthenticationEnum
    {
        Password,
        PrivateKey
    }

    /// <summary>
    /// Side of the file-transfer browser.
    /// </summary>
    public enum Env
    {
        Local,
        Remote
    }
}
