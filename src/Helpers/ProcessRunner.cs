/*
 * Runs an outside tool with both output streams redirected and waits for it to exit. Each line
 * goes into a buffer and is also passed to the optional callbacks as it arrives. Cancelling kills
 * the whole process tree and rethrows; otherwise the exit code and the collected text come back as
 * a ProcessResult.
 */
using System.Diagnostics;
using System.Text;

namespace AppBack.Helpers;

/// <summary>What a finished tool printed and how it exited.</summary>
public sealed record ProcessResult(int ExitCode, string Output, string Error);

/// <summary>Runs an outside command-line tool and hands on its lines as they come.</summary>
public static class ProcessRunner
{
    public static async Task<ProcessResult> RunAsync(
        string fileName,
        IEnumerable<string> arguments,
        IReadOnlyDictionary<string, string>? environment = null,
        Action<string>? onOutputLine = null,
        Action<string>? onErrorLine = null,
        CancellationToken cancellationToken = default)
    {
        var info = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each argument separately, so values containing spaces need no manual
        // quoting.
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        if (environment is not null)
            foreach (var (key, value) in environment) info.Environment[key] = value;

        using var process = new Process { StartInfo = info };
        var output = new StringBuilder();
        var error = new StringBuilder();
        // A null Data marks the end of the stream and is skipped; the lock serialises appends
        // because these events arrive on background threads.
        process.OutputDataReceived += (_, e) => { if (e.Data is null) return; lock (output) output.AppendLine(e.Data); onOutputLine?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is null) return; lock (error) error.AppendLine(e.Data); onErrorLine?.Invoke(e.Data); };

        process.Start();
        // Reading starts after Start and before the wait, so a full pipe cannot stall the tool
        // while nobody drains it.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Kill may throw if the process has already exited; that error is ignored so the
            // cancellation itself is rethrown.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        // The parameterless wait also drains the redirected streams.
        process.WaitForExit();
        return new ProcessResult(process.ExitCode, output.ToString(), error.ToString());
    }
}
