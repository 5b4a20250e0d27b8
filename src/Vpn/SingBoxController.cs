/*
 * Starts and stops the sing-box core. The core needs root for its TUN device, so it runs as
 * `sudo -n <core> run -c <config>`; InstallPasswordless asks once for the admin password (the
 * macOS prompt through osascript) and installs a sudoers rule that lets that command start
 * without one. The core's stderr is kept, so a core that exits at once can say why.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace XboardVpn.Vpn;

public static class SingBoxController
{
    private const string SudoersFile = "/etc/sudoers.d/xboardvpn";
    private const int SIGTERM = 15;

    private static readonly object Gate = new();
    private static readonly StringBuilder Stderr = new();
    private static Process? _proc;

    /// <summary>SINGBOX_PATH, else sing-box beside the program.</summary>
    private static string CorePath => Path.GetFullPath(
        Environment.GetEnvironmentVariable("SINGBOX_PATH") is { Length: > 0 } path
            ? path
            : Path.Combine(AppContext.BaseDirectory, "sing-box"));

    public static bool Passwordless => File.Exists(SudoersFile);

    public static bool IsRunning
    {
        get { lock (Gate) return _proc is { HasExited: false }; }
    }

    /// <summary>What the core wrote to stderr since it was last started.</summary>
    public static string ErrorOutput
    {
        get { lock (Stderr) return Stderr.ToString().Trim(); }
    }

    public static (bool, string) InstallPasswordless()
    {
        var rule = $"{Environment.UserName} ALL=(root) NOPASSWD: {CorePath}";
        var tmp = SudoersFile + ".tmp";
        // 先写临时文件并用 visudo 检查，写坏的 sudoers 会让 sudo 整个失效
        var shell = $"mkdir -p /etc/sudoers.d && printf '%s\\n' '{rule}' > {tmp} && chmod 0440 {tmp} && " +
                    $"visudo -cf {tmp} && mv {tmp} {SudoersFile}";
        var script = $"do shell script \"{shell.Replace("\\", "\\\\").Replace("\"", "\\\"")}\" with administrator privileges";
        try
        {
            var psi = new ProcessStartInfo("osascript")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add("-e");
            psi.ArgumentList.Add(script);
            using var p = Process.Start(psi)!;
            var errTask = p.StandardError.ReadToEndAsync();
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            var err = errTask.Result.Trim();
            return p.ExitCode == 0
                ? (true, "免密已设置，之后连接不再询问密码")
                : (false, "免密设置失败：" + (err.Length > 0 ? err : $"osascript 退出码 {p.ExitCode}"));
        }
        catch (Exception ex)
        {
            return (false, "免密设置失败：" + ex.Message);
        }
    }

    public static void Start(string configPath)
    {
        Stop();
        var psi = new ProcessStartInfo("sudo")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { "-n", CorePath, "run", "-c", configPath })
            psi.ArgumentList.Add(arg);
        lock (Stderr) Stderr.Clear();
        var proc = new Process { StartInfo = psi };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null) lock (Stderr) Stderr.AppendLine(e.Data);
        };
        proc.Start();
        proc.BeginErrorReadLine();
        lock (Gate) _proc = proc;
    }

    /// <summary>SIGTERM (sudo hands it on to the core), then waits; kills what is left.</summary>
    public static void Stop()
    {
        Process? proc;
        lock (Gate) { proc = _proc; _proc = null; }
        if (proc is null) return;
        try
        {
            if (!proc.HasExited)
            {
                kill(proc.Id, SIGTERM);
                if (!proc.WaitForExit(5000)) proc.Kill(entireProcessTree: true);
            }
            proc.WaitForExit();
        }
        catch (InvalidOperationException) { /* 已经退出 */ }
        finally { proc.Dispose(); }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);
}
