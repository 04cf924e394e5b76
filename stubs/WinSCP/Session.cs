// Stand-in for the WinSCP .NET assembly (WinSCPnet): the Session class with the members the file transfer tab
// uses; it does the real work through SSH.NET (SCP, SFTP) and FluentFTP (FTP).
// SCP: files move with SSH.NET's ScpClient; listing, stat, delete, mkdir, exists and the home path
// (`pwd`) are shell commands run over a second SSH connection (SshClient), which expects a POSIX shell and GNU ls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FluentFTP;
using FluentFTP.Exceptions;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace WinSCP
{
    public sealed class Session : IDisposable
    {
        public event EventHandler<FailedEventArgs> Failed;
        public event EventHandler<FileTransferProgressEventArgs> FileTransferProgress;
        public event EventHandler<TransferEventArgs> FileTransferred;
        public event EventHandler<OutputDataReceivedEventArgs> OutputDataReceived;

        public bool Opened { get; private set; }
        public string HomePath { get; private set; }

        private Protocol protocol;
        private SshClient ssh;
        private ScpClient scp;
        private SftpClient sftp;
        private FtpClient ftp;
        private Action<long> scpProgress;

        private sealed class Item { public string Source, Target; public long Length; public DateTime TimeUtc; }

        private static readonly Regex LsLine = new Regex(@"^(\S)\S*\s+\d+\s+\S+\s+\S+\s+(\d+)\s+(-?\d+)\s(.*)$");

        /// <summary>
        /// Opening a session that is already open is not refused here, unlike WinSCP, which throws
        /// InvalidOperationException; the new clients simply take the fields' place.
        /// </summary>
        public void Open(SessionOptions options)
        {
            protocol = options.Protocol;
            int port = options.PortNumber != 0 ? options.PortNumber : protocol == Protocol.Ftp ? 21 : 22;
            try
            {
                if (protocol == Protocol.Ftp)
                {
                    ftp = new FtpClient(options.HostName, options.UserName, options.Password ?? "", port);
                    ftp.Connect();
                    HomePath = ftp.GetWorkingDirectory();
                }
                else if (protocol == Protocol.Sftp)
                {
                    sftp = new SftpClient(Connection(options, port));
                    Connect(sftp, options);
                    HomePath = sftp.WorkingDirectory;
                }
                else
                {
                    ssh = new SshClient(Connection(options, port));
                    Connect(ssh, options);
                    scp = new ScpClient(Connection(options, port), RemotePathTransformation.ShellQuote);
                    scp.Uploading += (s, e) => scpProgress?.Invoke(e.Uploaded);
                    scp.Downloading += (s, e) => scpProgress?.Invoke(e.Downloaded);
                    Connect(scp, options);
                    HomePath = Run("pwd").Trim();
                }
            }
            catch (Exception e)
            {
                Close();
                bool auth = e is SshAuthenticationException || e is FtpAuthenticationException;
                throw new SessionRemoteException(auth ? "Authentication failed. " + e.Message : e.Message, e);
            }
            Opened = true;
            Output($"Opened {protocol.ToString().ToLowerInvariant()} session to {options.HostName}:{port}, home {HomePath}");
        }

        public void Close()
        {
            foreach (var client in new IDisposable[] { ssh, scp, sftp, ftp })
                client?.Dispose();
            ssh = null; scp = null; sftp = null; ftp = null;
            if (Opened)
                Output("Closed session");
            Opened = false;
        }

        public void Dispose() => Close();

        public RemoteDirectoryInfo ListDirectory(string path)
        {
            Output("Listing " + path);
            var result = new RemoteDirectoryInfo();
            try
            {
                result.Files.AddRange(List(path));
            }
            catch (Exception e)
            {
                throw new SessionRemoteException("Could not retrieve directory listing. " + e.Message, e);
            }
            if (!result.Files.Any(f => f.Name == ".."))
                result.Files.Add(Info(path, "..", true, DateTime.Now, 0));
            return result;
        }

        public void GetFiles(string remotePath, string localPath)
        {
            Output($"Downloading {remotePath} to {localPath}");
            var items = new List<Item>();
            // remotePath is stat'ed as one file or folder, and localPath is used as the exact
            // target path; WinSCP's GetFiles instead reads the last part of remotePath as a file
            // mask and the last part of localPath as a target mask.
            if (Try(() => PlanGet(Stat(remotePath), localPath, items)))
                Transfer(items, true);
        }

        /// <summary>
        /// remove and options are ignored in this stub, so the local files stay after the upload,
        /// unlike WinSCP, which deletes the sources after a successful transfer when remove is
        /// true.
        /// </summary>
        public void PutFiles(string localPath, string remotePath, bool remove, TransferOptions options)
        {
            Output($"Uploading {localPath} to {remotePath}");
            var items = new List<Item>();
            if (Try(() => PlanPut(localPath, remotePath, items)))
                Transfer(items, false);
        }

        // As in WinSCP, the last part of the path is a file mask: * and ? are wildcards and [...] a set, so that
        // EscapeFileMask's [*], [?] and [[] stand for the character itself.
        public void RemoveFiles(string path)
        {
            Output("Deleting " + path);
            string trimmed = path.TrimEnd('/');
            int cut = trimmed.LastIndexOf('/');
            string dir = cut < 0 ? "." : cut == 0 ? "/" : path.Substring(0, cut), mask = trimmed.Substring(cut + 1);
            if (mask.IndexOfAny(new[] { '*', '?', '[' }) < 0)
                Try(() => Remove(path));
            else
            {
                Regex pattern = Mask(mask);
                Try(() => Children(List(dir)).Where(f => pattern.IsMatch(f.Name)).ToList().ForEach(f => Remove(f.FullName)));
            }
        }

        public string EscapeFileMask(string fileMask)
        {
            int cut = fileMask.LastIndexOf('/') + 1;
            return fileMask.Substring(0, cut) + fileMask.Substring(cut).Replace("[", "[[]").Replace("*", "[*]").Replace("?", "[?]");
        }

        public void CreateDirectory(string path)
        {
            Output("Creating directory " + path);
            // A failure here is only reported through Failed and the output, and nothing is
            // thrown, unlike WinSCP, whose CreateDirectory throws SessionRemoteException.
            Try(() => MakeDirectory(path));
        }

        public bool FileExists(string path)
        {
            try
            {
                return Exists(path);
            }
            catch (Exception e)
            {
                throw new SessionRemoteException(e.Message, e);
            }
        }

        private static ConnectionInfo Connection(SessionOptions o, int port)
        {
            var methods = new List<AuthenticationMethod>();
            if (!string.IsNullOrEmpty(o.SshPrivateKeyPath))
                methods.Add(new PrivateKeyAuthenticationMethod(o.UserName, new PrivateKeyFile(o.SshPrivateKeyPath)));
            if (!string.IsNullOrEmpty(o.Password))
            {
                methods.Add(new PasswordAuthenticationMethod(o.UserName, o.Password));
                var keyboard = new KeyboardInteractiveAuthenticationMethod(o.UserName);
                keyboard.AuthenticationPrompt += (s, e) => { foreach (var prompt in e.Prompts) prompt.Response = o.Password; };
                methods.Add(keyboard);
            }
            if (methods.Count == 0)
                methods.Add(new NoneAuthenticationMethod(o.UserName));
            return new ConnectionInfo(o.HostName, port, o.UserName, methods.ToArray());
        }

        private static void Connect(BaseClient client, SessionOptions o)
        {
            // Only GiveUpSecurityAndAcceptAnySshHostKey decides whether a host key is trusted, and
            // no fingerprint is compared, unlike WinSCP, which accepts a key that matches
            // SshHostKeyFingerprint.
            client.HostKeyReceived += (s, e) => e.CanTrust = o.GiveUpSecurityAndAcceptAnySshHostKey;
            client.Connect();
        }

        private string Run(string command, int okStatus = 0)
        {
            using (var c = ssh.RunCommand(command))
            {
                if (!(c.ExitStatus >= 0 && c.ExitStatus <= okStatus))
                    throw new SessionRemoteException(string.IsNullOrWhiteSpace(c.Error) ? "Command failed: " + command : c.Error.Trim());
                return c.Result;
            }
        }

        private static Regex Mask(string mask) => new Regex("^" + Regex.Replace(mask, @"(?s)\[[^\]]+\]|.", m =>
            m.Value == "*" ? ".*" : m.Value == "?" ? "." : m.Length > 1 ? "[" + Regex.Escape(m.Value.Substring(1, m.Length - 2)) + "]" : Regex.Escape(m.Value)) + "$", RegexOptions.Singleline);

        private static string Quote(string path) => "'" + path.Replace("'", "'\\''") + "'";

        private static RemoteFileInfo Info(string dir, string name, bool isDirectory, DateTime time, long length) =>
            new RemoteFileInfo { Name = name, FullName = dir.TrimEnd('/') + "/" + name, IsDirectory = isDirectory, LastWriteTime = time, Length = length };

        // One line of `ls -l --time-style=+%s`: type+mode, links, owner, group, size, seconds, name.
        private static RemoteFileInfo ParseLs(string line, string dir)
        {
            var m = LsLine.Match(line.TrimEnd('\r'));
            if (!m.Success)
                return null;
            var time = DateTimeOffset.FromUnixTimeSeconds(long.Parse(m.Groups[3].Value)).LocalDateTime;
            return Info(dir, m.Groups[4].Value, m.Groups[1].Value == "d", time, long.Parse(m.Groups[2].Value));
        }

        private IEnumerable<RemoteFileInfo> List(string path)
        {
            switch (protocol)
            {
                case Protocol.Sftp:
                    return sftp.ListDirectory(path).Select(f => Info(path, f.Name, f.IsDirectory, f.LastWriteTime, f.Length)).ToList();
                case Protocol.Ftp: // a listing of a missing path comes back empty, not as an error
                    if (!ftp.DirectoryExists(path))
                        throw new IOException("No such directory " + path);
                    return ftp.GetListing(path).Select(f => Info(path, f.Name, f.Type == FtpObjectType.Directory, f.Modified, f.Size)).ToList();
                default: // exit status 1 is a minor problem such as a broken link inside; the rest is listed
                    return Run("LC_ALL=C ls -laL --time-style=+%s -- " + Quote(path), 1)
                        .Split('\n').Select(line => ParseLs(line, path)).Where(f => f != null).ToList();
            }
        }

        private static IEnumerable<RemoteFileInfo> Children(IEnumerable<RemoteFileInfo> files) => files.Where(f => f.Name != "." && f.Name != "..");

        private RemoteFileInfo Stat(string path)
        {
            switch (protocol)
            {
                case Protocol.Sftp:
                    var f = sftp.Get(path);
                    return new RemoteFileInfo { FullName = path, IsDirectory = f.IsDirectory, LastWriteTime = f.LastWriteTime, Length = f.Length };
                case Protocol.Ftp:
                    if (ftp.DirectoryExists(path))
                        return new RemoteFileInfo { FullName = path, IsDirectory = true };
                    if (!ftp.FileExists(path))
                        throw new IOException("No such file " + path);
                    return new RemoteFileInfo { FullName = path, LastWriteTime = ftp.GetModifiedTime(path), Length = ftp.GetFileSize(path) };
                default:
                    var info = ParseLs(Run("LC_ALL=C ls -ldL --time-style=+%s -- " + Quote(path)), "") ?? throw new SessionRemoteException("Cannot read " + path);
                    info.FullName = path;
                    return info;
            }
        }

        private bool Exists(string path)
        {
            switch (protocol)
            {
                case Protocol.Sftp:
                    return sftp.Exists(path);
                case Protocol.Ftp:
                    return ftp.FileExists(path) || ftp.DirectoryExists(path);
                default:
                    using (var c = ssh.RunCommand("test -e " + Quote(path)))
                        return c.ExitStatus == 0;
            }
        }

        private void MakeDirectory(string path)
        {
            if (protocol == Protocol.Sftp)
                sftp.CreateDirectory(path);
            else if (protocol == Protocol.Scp)
                Run("mkdir -p -- " + Quote(path));
            else if (!ftp.CreateDirectory(path))
                throw new IOException("Cannot create directory " + path);
        }

        private void Remove(string path)
        {
            if (protocol == Protocol.Scp)
                Run("rm -rf -- " + Quote(path));
            else if (protocol == Protocol.Ftp && ftp.DirectoryExists(path))
                ftp.DeleteDirectory(path);
            else if (protocol == Protocol.Ftp)
                ftp.DeleteFile(path);
            else
            {
                // SftpClient resolves symbolic links in the paths it is given, so that a link would lead to its
                // target being deleted; the entry from the parent's listing deletes the link itself.
                int cut = path.TrimEnd('/').LastIndexOf('/');
                string parent = cut < 0 ? "." : cut == 0 ? "/" : path.Substring(0, cut), name = path.TrimEnd('/').Substring(cut + 1);
                RemoveSftp(sftp.ListDirectory(parent).FirstOrDefault(f => f.Name == name) ?? throw new IOException("No such file " + path));
            }
        }

        private void RemoveSftp(ISftpFile file)
        {
            if (file.IsDirectory)
                foreach (var child in sftp.ListDirectory(file.FullName).Where(f => f.Name != "." && f.Name != "..").ToList())
                    RemoveSftp(child);
            file.Delete();
        }

        private void PlanGet(RemoteFileInfo file, string local, List<Item> items)
        {
            if (!file.IsDirectory)
            {
                items.Add(new Item { Source = file.FullName, Target = local, Length = file.Length, TimeUtc = file.LastWriteTime.ToUniversalTime() });
                return;
            }
            Directory.CreateDirectory(local);
            foreach (var child in Children(List(file.FullName)))
                PlanGet(child, Path.Combine(local, child.Name), items);
        }

        private void PlanPut(string local, string remote, List<Item> items)
        {
            if (!Directory.Exists(local))
            {
                var file = new FileInfo(local);
                items.Add(new Item { Source = local, Target = remote, Length = file.Length });
                return;
            }
            if (!Exists(remote))
                MakeDirectory(remote);
            foreach (var entry in Directory.GetFileSystemEntries(local))
                PlanPut(entry, remote.TrimEnd('/') + "/" + Path.GetFileName(entry), items);
        }

        private void Transfer(List<Item> items, bool download)
        {
            long total = Math.Max(1, items.Sum(i => i.Length)), done = 0;
            foreach (var item in items)
            {
                Action<long> progress = bytes => FileTransferProgress?.Invoke(this, new FileTransferProgressEventArgs
                {
                    FileName = item.Source,
                    FileProgress = item.Length > 0 ? Math.Min(1.0, (double)bytes / item.Length) : 1.0,
                    OverallProgress = Math.Min(1.0, (double)(done + bytes) / total),
                });
                Exception error = null;
                try
                {
                    progress(0);
                    if (download)
                    {
                        using (var stream = File.Create(item.Target))
                            Download(item.Source, stream, progress);
                        File.SetLastWriteTimeUtc(item.Target, item.TimeUtc);
                    }
                    else
                    {
                        using (var stream = File.OpenRead(item.Source))
                            Upload(stream, item.Target, progress);
                    }
                    progress(item.Length);
                }
                catch (Exception e)
                {
                    error = e;
                }
                done += item.Length;
                FileTransferred?.Invoke(this, new TransferEventArgs { Error = error });
                if (error != null)
                {
                    Fail(error);
                    return;
                }
            }
        }

        private void Download(string remote, Stream stream, Action<long> progress)
        {
            if (protocol == Protocol.Sftp)
                sftp.DownloadFile(remote, stream, bytes => progress((long)bytes));
            else if (protocol == Protocol.Ftp && !ftp.DownloadStream(stream, remote, 0, p => progress(p.TransferredBytes)))
                throw new IOException("Cannot download " + remote);
            else if (protocol == Protocol.Scp)
                WithScpProgress(progress, () => scp.Download(remote, stream));
        }

        private void Upload(Stream stream, string remote, Action<long> progress)
        {
            if (protocol == Protocol.Sftp)
                sftp.UploadFile(stream, remote, true, bytes => progress((long)bytes));
            else if (protocol == Protocol.Ftp && ftp.UploadStream(stream, remote, FtpRemoteExists.Overwrite, false, p => progress(p.TransferredBytes)) == FtpStatus.Failed)
                throw new IOException("Cannot upload " + remote);
            else if (protocol == Protocol.Scp)
                WithScpProgress(progress, () => scp.Upload(stream, remote));
        }

        private void WithScpProgress(Action<long> progress, Action action)
        {
            scpProgress = progress;
            try { action(); }
            finally { scpProgress = null; }
        }

        private bool Try(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                Fail(e);
                return false;
            }
        }

        private void Fail(Exception error)
        {
            Output("Error: " + error.Message);
            Failed?.Invoke(this, new FailedEventArgs { Error = error });
        }

        private void Output(string line) => OutputDataReceived?.Invoke(this, new OutputDataReceivedEventArgs { Data = line });
    }
}
