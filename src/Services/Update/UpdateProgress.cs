namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// One progress report: the current phase plus file and byte counters
/// the UI can render as a bar and as numbers alike.
/// </summary>
public sealed record UpdateProgress(
    string Phase,
    int FilesDone,
    int FilesTotal,
    long BytesDone,
    long BytesTotal,
    string Current,
    long LocalDone = 0,
    long LocalTotal = 0);
