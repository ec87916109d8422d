using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DALSARIO.Explorer.Tests.Remote;

/// <summary>
/// A real server on 127.0.0.1 for the tests, on a free port, killed on dispose.
/// </summary>
public abstract class LoopbackServer(int startSeconds = 10) : IDisposable
{
    private Process? _process;

    public TempFolder Folder { get; } = new();
    public int Port { get; } = FreePort();
    public string Password { get; } = Guid.NewGuid().ToString("N");

    protected void Start(string file, params string[] arguments)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Waits for the port to accept, at most startSeconds.
        var until = DateTime.UtcNow.AddSeconds(startSeconds);
        while (true)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < until && !_process.HasExited)
            {
                Thread.Sleep(50);
            }
        }
    }

    protected static string Run(string file, params string[] arguments)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        if (_process is { HasExited: false })
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit(5000);
        }
        _process?.Dispose();
        Stopped();
        Folder.Dispose();
    }

    protected virtual void Stopped() { }
}

/// <summary>
/// Debian's OpenSSH server with its own ed25519 host key and internal-sftp, chrooted to a folder
/// under /run whose "data" subfolder belongs to the test account (made once, its password set per run).
/// Needs root, as sshd does for password logins.
/// </summary>
public sealed class SftpServer : LoopbackServer
{
    public const string User = "dalsario-sftp";

    public SftpServer()
    {
        if (Run("/usr/bin/id", "-u", User).Length == 0)
            Run("/usr/sbin/useradd", "--no-create-home", "--home-dir", "/nonexistent", "--shell", "/usr/sbin/nologin", User);
        var chpasswd = new ProcessStartInfo("/usr/sbin/chpasswd") { RedirectStandardInput = true };
        using (var process = Process.Start(chpasswd)!)
        {
            process.StandardInput.WriteLine($"{User}:{Password}");
            process.StandardInput.Close();
            process.WaitForExit();
        }

        // sshd wants every part of the chroot path owned by root and writable by nobody else, which
        // rules out /tmp.
        Directory.CreateDirectory("/run/sshd");
        _root = Directory.CreateDirectory("/run/dalsario-sftp-" + Guid.NewGuid().ToString("N")[..8]).FullName;
        File.SetUnixFileMode(_root, (UnixFileMode)Convert.ToInt32("755", 8));
        Run("/usr/bin/chown", $"{User}:{User}", Directory.CreateDirectory(Path.Combine(_root, "data")).FullName);

        KeyFile = Path.Combine(Folder.Path, "host_ed25519");
        Run("/usr/bin/ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", KeyFile);
        var config = Folder.File("sshd_config", $"""
            Port {Port}
            ListenAddress 127.0.0.1
            HostKey {KeyFile}
            PidFile {Folder.Path}/sshd.pid
            UsePAM no
            PasswordAuthentication yes
            KbdInteractiveAuthentication no
            PubkeyAuthentication no
            AllowUsers {User}
            Subsystem sftp internal-sftp
            ForceCommand internal-sftp
            ChrootDirectory {_root}
            LogLevel ERROR
            """);
        Start("/usr/sbin/sshd", "-D", "-e", "-f", config);
    }

    private readonly string _root;

    public string KeyFile { get; }

    protected override void Stopped() => Directory.Delete(_root, recursive: true);

    /// <summary>"SHA256:…" as ssh-keygen -lf prints it for the server's key.</summary>
    public string Fingerprint => Run("/usr/bin/ssh-keygen", "-lf", KeyFile + ".pub").Split(' ')[1];
}

/// <summary>Debian's pyftpdlib serving a folder to one account, with write access.</summary>
public sealed class FtpServer : LoopbackServer
{
    public const string User = "dalsario";

    public FtpServer() =>
        Start("/usr/bin/python3", "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", Port.ToString(), "-w",
            "-d", Folder.Path, "-u", User, "-P", Password);
}
