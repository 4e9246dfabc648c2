using System;
using System.Security.Principal;
using System.Threading;

/// <summary>
/// Single-instance helper: mutex per-user, và EventWaitHandle (OpenExisting/Set) để
/// yêu cầu instance đang chạy hiện cửa sổ.
/// </summary>
public static class SingleInstance
{
    private static Mutex _mutex;
    private static bool _owned;
    private static EventWaitHandle _showEvent;

    /// <summary>
    /// Suffix per-user để tách mutex/event giữa người dùng: SID lấy từ
    /// WindowsIdentity.GetCurrent().User; lỗi hoặc không có SID → fallback Environment.UserName.
    /// </summary>
    private static string Suffix
    {
        get
        {
            try
            {
                SecurityIdentifier sid = WindowsIdentity.GetCurrent().User;
                // The SID keeps names distinct per user even when display names collide. The user
                // name is used only when the SID cannot be read.
                if (sid != null) return sid.Value;
            }
            catch { /* fall through Environment.UserName */ }
            return Environment.UserName;
        }
    }

    /// <summary>
    /// The Local\ prefix scopes the name to the current logon session. The suffix separates users
    /// within it.
    /// </summary>
    private static string MutexName { get { return @"Local\SellanexDigiSign-SingleInstance-" + Suffix; } }

    private static string ShowEventName { get { return @"Local\SellanexDigiSign-ShowWindow-" + Suffix; } }

    /// <summary>True nếu đây là instance duy nhất (cấp quyền sở hữu mutex).</summary>
    public static bool TryAcquire()
    {
        // Created without initial ownership. Ownership comes only from WaitOne.
        _mutex = new Mutex(false, MutexName);
        // Waits up to one second, giving a closing instance time to release.
        try { _owned = _mutex.WaitOne(TimeSpan.FromSeconds(1), false); }
        catch (AbandonedMutexException) { _owned = true; }
        return _owned;
    }

    /// <summary>Instance thứ hai gọi để yêu cầu instance đang chạy hiện cửa sổ.</summary>
    public static void SignalExistingToShow()
    {
        // When no primary instance is listening, OpenExisting throws and the request is dropped
        // quietly.
        try { using (EventWaitHandle h = EventWaitHandle.OpenExisting(ShowEventName)) { h.Set(); } }
        catch { }
    }

    /// <summary>Instance chính lắng nghe yêu cầu show trên thread nền.</summary>
    public static void ListenForShowRequests(Action onShow)
    {
        // Auto-reset: each Set wakes a single wait, so repeated signals before the wait are merged
        // into one show.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        new Thread(delegate()
        {
            while (true)
            {
                try
                {
                    _showEvent.WaitOne();
                    onShow();
                }
                catch (Exception ex)
                {
                    // The listener keeps waiting, so later show requests are still answered.
                    AppLog.Error("Xử lý yêu cầu hiện cửa sổ lỗi", ex);
                }
            }
        }) { IsBackground = true, Name = "SingleInstanceShowListener" }.Start();
    }

    /// <summary>Giải phóng mutex khi thoát để instance mới có thể chạy.</summary>
    public static void Release()
    {
        if (_owned && _mutex != null)
        {
            // ReleaseMutex must run on the thread that acquired the mutex. Any failure is
            // swallowed and ownership is marked released anyway.
            try { _mutex.ReleaseMutex(); } catch { }
            _owned = false;
        }
    }
}
