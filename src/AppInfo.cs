using System;
using System.Reflection;

// Phiên bản app, lấy từ phiên bản assembly.
public static class AppInfo
{
    /// <summary>
    /// All four parts are compared, so a change to the revision number alone still counts as newer.
    /// </summary>
    public static Version Version => typeof(AppInfo).Assembly.GetName().Version;

    // Ba số đầu.
    public static string VersionString => Version.ToString(3);
}

// Manifest cập nhật.
public class UpdateManifest
{
    /// <summary>
    /// Must parse as System.Version, so pre-release tags such as "1.1.0-beta" make the manifest
    /// invalid.
    /// </summary>
    public string version { get; set; }      // semver, ví dụ "1.1.0"
    public string url { get; set; }          // link tải SellanexDigiSign-Setup-{version}.exe (https)
    public string sha256 { get; set; }       // hash file .exe ở `url`
    public string minVersion { get; set; }   // bản bắt buộc nâng cấp, có thể bỏ qua
    public string notes { get; set; }
    public string manifestUrl { get; set; }  // nguồn mới của manifest nếu đã chuyển (https)
    public string signature { get; set; }    // RSA-SHA256 base64 trên SignedPayload(), khớp UpdatePublicKeyXml trong UpdateService

    // Payload ký/xác minh. Phải giữ nguyên thứ tự và sha256 lowercase hex.
    public string SignedPayload()
    {
        // Empty fields stay as empty lines, so six fields always give five separators; reordering,
        // adding a field or changing case breaks existing signatures.
        return string.Join("\n",
            version ?? "", url ?? "", (sha256 ?? "").ToLowerInvariant(),
            minVersion ?? "", notes ?? "", manifestUrl ?? "");
    }
}
