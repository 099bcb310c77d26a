using System;

namespace JalsaRen.Launcher.Services.Troubleshoot;

/// <summary>Exit code and lifetime of a client process.</summary>
public sealed record ClientExit(int ExitCode, TimeSpan Lifetime, string Exe);

/// <summary>A classified client exit: the problem code and the facts the page shows with it.</summary>
public sealed record ClientProblem(string Code, Dictionary<string, string> Facts);

/// <summary>Why the client ended: the problem code of a client exit.</summary>
public static class ClientExitClassifier
{
    /// <summary>STATUS_DLL_NOT_FOUND: the client could not load a DLL it needs.</summary>
    public const int DllNotFound = unchecked((int)0xC0000135);

    private const string LoadedMark = "Succeeded to load ";

    /// <summary>
    /// Null for a clean exit (0). Else client_dll_missing for <see cref="DllNotFound"/>, client_removed when
    /// the exe (a name in <paramref name="clientDir"/> or a full path) is gone after the exit, and client_crashed
    /// for any other code; the facts hold the exit code in hex, the client folder, the exe name and the last
    /// file <paramref name="clientLog"/> (env\R2Client.log) says the client loaded.
    /// </summary>
    public static ClientProblem? Classify(ClientExit exit, string clientDir, string clientLog)
    {
        if (exit.ExitCode == 0) return null;
        var code = exit.ExitCode == DllNotFound ? "client_dll_missing"
                 : !File.Exists(Path.Combine(clientDir, exit.Exe)) ? "client_removed" : "client_crashed";
        var facts = new Dictionary<string, string>
        {
            ["exitCode"] = $"0x{exit.ExitCode:X8}",
            ["path"] = clientDir,
            ["exe"] = Path.GetFileName(exit.Exe),
        };
        if (LastLoaded(clientLog) is { } loaded) facts["loaded"] = loaded;
        return new ClientProblem(code, facts);
    }

    /// <summary>The file of the last "Succeeded to load &lt;file&gt;" line; null without the log or such a line.</summary>
    private static string? LastLoaded(string clientLog)
    {
        try
        {
            if (!File.Exists(clientLog)) return null;
            string? last = null;
            foreach (var line in File.ReadLines(clientLog))
            {
                var at = line.IndexOf(LoadedMark, StringComparison.Ordinal);
                if (at >= 0) last = line[(at + LoadedMark.Length)..].Trim();
            }
            return last;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
