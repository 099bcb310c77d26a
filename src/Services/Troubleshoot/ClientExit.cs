using System;

namespace JalsaRen.Launcher.Services.Troubleshoot;

/// <summary>Exit code and lifetime of a client process.</summary>
public sealed record ClientExit(int ExitCode, TimeSpan Lifetime, string Exe);
