using System;
using System.IO;

/// <summary>
/// Nạp file .env cạnh file chạy (KEY=VALUE mỗi dòng) vào biến môi trường của tiến trình;
/// biến đã có sẵn được giữ nguyên, không có file thì bỏ qua.
/// </summary>
public static class EnvFile
{
    public static void Load()
    {
        try
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".env");
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#") || eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                if (Environment.GetEnvironmentVariable(key) == null)
                    Environment.SetEnvironmentVariable(key, line.Substring(eq + 1).Trim());
            }
        }
        catch (Exception ex) { AppLog.Error("Đọc .env lỗi", ex); }
    }
}
