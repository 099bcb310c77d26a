namespace JalsaRen.Launcher.Services.Troubleshoot;

/// <summary>
/// Классификация ошибок ввода-вывода, возникающих при обновлении/распаковке клиента.
/// </summary>
public static class IoFailure
{
    /// <summary>Win32 <c>ERROR_SHARING_VIOLATION</c>: файл занят другим процессом.</summary>
    private const int ErrorSharingViolation = 32;

    /// <summary>Win32 <c>ERROR_LOCK_VIOLATION</c>: диапазон файла заблокирован другим процессом.</summary>
    private const int ErrorLockViolation = 33;

    /// <summary>Win32 <c>ERROR_HANDLE_DISK_FULL</c>.</summary>
    private const int ErrorHandleDiskFull = 39;

    /// <summary>Win32 <c>ERROR_DISK_FULL</c>.</summary>
    private const int ErrorDiskFull = 112;

    /// <summary>Файл занят другим процессом.</summary>
    public const string Locked = "file_locked";

    /// <summary>На диске нет места.</summary>
    public const string DiskFull = "disk_full";

    /// <summary>Нет прав на запись.</summary>
    public const string NoAccess = "dir_no_access";

    /// <summary>Подбирает причину; не из этого списка — запасное «файл занят».</summary>
    public static string Classify(Exception ex) => ex switch
    {
        UnauthorizedAccessException => NoAccess,
        IOException io => (io.HResult & 0xFFFF) switch
        {
            ErrorSharingViolation or ErrorLockViolation => Locked,
            ErrorHandleDiskFull or ErrorDiskFull => DiskFull,
            _ => Locked,
        },
        // прочие исключения считаем блокировкой файла
        _ => Locked,
    };

    /// <summary>Исключение относится к вводу-выводу или к правам доступа.</summary>
    public static bool IsIo(Exception ex) => ex is IOException or UnauthorizedAccessException;
}
