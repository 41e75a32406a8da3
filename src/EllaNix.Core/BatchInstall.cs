using System.ComponentModel;
using System.Diagnostics;

namespace EllaNix.Core;

/// <summary>An install in three steps: the hub downloads the installer, starts itself elevated
/// with --install-batch, and that helper runs the installer silently.</summary>
public static class BatchInstall
{
    /// <summary>Downloads the installer into a fresh folder under the temp folder as
    /// <c>&lt;appId&gt;.exe</c>, reporting 0..1 when the size is known. Returns the folder.</summary>
    public static async Task<string> DownloadAsync(Uri url, string appId, IProgress<double> progress)
    {
        var dir = Path.Combine(Path.GetTempPath(), "EvneviaHub", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        using var response = await UpdateFeed.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var file = File.Create(Path.Combine(dir, appId + ".exe"));
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            if (total > 0) progress.Report((double)done / total.Value);
        }
        return dir;
    }

    /// <summary>Starts this program elevated as the helper and waits for it. A declined prompt
    /// throws Win32Exception 1223.</summary>
    public static async Task<int> RunElevatedAsync(string appId, string sourceDir)
    {
        using var helper = Process.Start(new ProcessStartInfo(Environment.ProcessPath!,
            $"--install-batch {appId} \"{sourceDir}\"") { UseShellExecute = true, Verb = "runas" })!;
        await helper.WaitForExitAsync();
        return helper.ExitCode;
    }

    /// <summary>The helper's side: runs the installer silently and returns its exit code. One
    /// that is missing or cannot start returns its error code instead of throwing.</summary>
    public static int RunHelper(string appId, string sourceDir)
    {
        try
        {
            using var installer = Process.Start(new ProcessStartInfo(
                Path.Combine(sourceDir, appId + ".exe"), "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"))!;
            installer.WaitForExit();
            return installer.ExitCode;
        }
        catch (Win32Exception e)
        {
            return e.NativeErrorCode;
        }
    }
}
