using System;
using System.IO;

/// <summary>
/// Nhật ký ứng dụng: một file app.log trong AppDataDir. Không bao giờ ném lỗi.
/// </summary>
public static class AppLog
{
    private static readonly object _lock = new object();

    // Thư mục dữ liệu của app: settings.json, port.txt, update\ và app.log.
    public static string AppDataDir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SellanexDigiSign"); }
    }

    public static void Info(string message)
    {
        Write("INFO", message);
    }

    public static void Error(string message, Exception ex)
    {
        Write("ERROR", message + (ex == null ? "" : Environment.NewLine + ex));
    }

    private static void Write(string level, string message)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(AppDataDir);
                File.AppendAllText(Path.Combine(AppDataDir, "app.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine);
            }
        }
        catch { }
    }
}
