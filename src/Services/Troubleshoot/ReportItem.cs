namespace JalsaRen.Launcher.Services.Troubleshoot;

/// <summary>Was in einem Bericht steckt.</summary>
public sealed record ReportItem(string Id, string Entry, string Source, string Text, long Size);
