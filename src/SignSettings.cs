using System;
using Newtonsoft.Json;
using System.IO;

/// <summary>
/// Cấu hình ký lưu bền ở AppDataDir\settings.json.
/// </summary>
public static class SignSettings
{
    /// <summary>Hạn ký DocumentSignature: 00:00 10/04/2027 (GMT+7). Hết hạn: ép Resolve fallback XADES.</summary>
    public static readonly DateTime DsigCutoffGmt7 = new DateTime(2027, 4, 10, 0, 0, 0);

    private static readonly object _lock = new object();
    private static string _xmlStandard;

    private class Data
    {
        public string xmlStandard { get; set; }
    }

    /// <summary>Được gọi khi chuẩn ký thay đổi.</summary>
    public static event Action Changed;

    private static string FilePath
    {
        get { return Path.Combine(AppLog.AppDataDir, "settings.json"); }
    }

    /// <summary>Còn được ký DSIG (chưa tới hạn cấm, theo giờ GMT+7).</summary>
    public static bool IsDsigAllowed
    {
        // The cutoff has no DateTimeKind, so UTC plus 7 hours is compared against it as plain
        // wall-clock time in GMT+7.
        get { return DateTime.UtcNow.AddHours(7) < DsigCutoffGmt7; }
    }

    /// <summary>Chuẩn ký XML đang chọn ("DSIG" | "XADES"), lazy-load từ settings.json.</summary>
    public static string XmlStandard
    {
        get
        {
            lock (_lock)
            {
                // The first read loads the file once. Later reads use the cached value, so outside
                // edits to settings.json are not seen.
                if (_xmlStandard == null) _xmlStandard = Load();
                return _xmlStandard;
            }
        }
        set
        {
            // Null or unrecognized values become "DSIG".
            string v = Signer.NormalizeStandard(value) ?? "DSIG";
            lock (_lock)
            {
                // Setting the current value writes nothing and raises no event.
                if (v == _xmlStandard) return;
                _xmlStandard = v;
                // A failed save is only logged. The new value stays in effect until the process
                // exits.
                Save(v);
            }
            AppLog.Info("Đổi chuẩn ký XML: " + v);
            // The event fires after the lock is released, so handlers do not run while holding it.
            Action h = Changed;
            if (h != null) h();
        }
    }

    /// <summary>Chuẩn ký mặc định thực tế khi request không chọn: chuẩn đang chọn, bị ghi đè
    /// thành XADES nếu đã qua ngày cấm DSIG.</summary>
    public static string EffectiveDefault
    {
        get
        {
            // After the cutoff, "XADES" is returned even if "DSIG" is stored. The stored setting
            // is not rewritten.
            if (!IsDsigAllowed) return "XADES";
            return XmlStandard;
        }
    }

    /// <summary>
    /// Phân giải chuẩn của một request: "" → mặc định cấu hình, còn lại trả giá trị đã chuẩn hóa,
    /// hoặc null nếu không hợp lệ. Sau ngày cấm, mọi giá trị DSIG đều bị ghi đè thành XADES.
    /// </summary>
    public static string Resolve(string requestStandard)
    {
        string s;
        if (string.IsNullOrWhiteSpace(requestStandard))
        {
            s = XmlStandard;
        }
        else
        {
            s = Signer.NormalizeStandard(requestStandard);
            // An unrecognized explicit standard gives null. It is not replaced by the default.
            if (s == null) return null;
        }
        if (s == "DSIG" && !IsDsigAllowed) return "XADES";
        return s;
    }

    private static string Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                Data d = JsonConvert.DeserializeObject<Data>(File.ReadAllText(FilePath));
                string v = d == null ? null : Signer.NormalizeStandard(d.xmlStandard);
                if (v != null) return v;
            }
        }
        catch (Exception ex) { AppLog.Error("Đọc settings.json lỗi", ex); }
        // A missing, unreadable or invalid file falls back to "DSIG".
        return "DSIG";
    }

    private static void Save(string v)
    {
        try
        {
            // Creates the folder on first save. The whole file is rewritten with only the
            // standard.
            Directory.CreateDirectory(AppLog.AppDataDir);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(new Data { xmlStandard = v }, Formatting.Indented));
        }
        catch (Exception ex) { AppLog.Error("Ghi settings.json lỗi", ex); }
    }
}
