// Stand-in for the WinSCP .NET assembly (WinSCPnet): WinSCP.exe only has to exist beside WinSCPnet.dll;
// WinSCPnet.dll does the real work through SSH.NET (SCP, SFTP) and FluentFTP (FTP).
namespace WinSCPExe
{
    internal static class Program
    {
        private static int Main()
        {
            System.Console.WriteLine("WinSCP.exe is a stand-in; the work is done in WinSCPnet.dll.");
            return 0;
        }
    }
}
