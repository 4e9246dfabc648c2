using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

/// <summary>
/// Chứng thư số trong kho Personal của người dùng hiện tại (X509Store My, CurrentUser), nơi
/// USB token đăng ký chứng thư của nó.
/// </summary>
public static class CertificateHelper
{
    public class CertInfo
    {
        public string commonName { get; set; }
        public string taxCode { get; set; }
        public string subject { get; set; }
        public string serial { get; set; }
        public string thumbprint { get; set; }
        public string issuer { get; set; }
        public DateTime notBefore { get; set; }
        public DateTime notAfter { get; set; }
        public bool isExpired { get; set; }
        public bool isUsbToken { get; set; }
        public string keyAlgorithm { get; set; }
        public string providerName { get; set; }
    }

    private static readonly object _lock = new object();
    // Cert đã tìm theo serial (đã chuẩn hóa), để các lần ký liên tiếp dùng cùng một đối tượng.
    private static readonly Dictionary<string, X509Certificate2> _cache = new Dictionary<string, X509Certificate2>();

    private static X509Certificate2Collection ReadStore()
    {
        X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        try
        {
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            // A copy, since Mono's Close empties the store's own collection.
            return new X509Certificate2Collection(store.Certificates);
        }
        finally
        {
            store.Close();
        }
    }

    private static string NormalizeSerial(string serial)
    {
        return (serial ?? "").Replace(" ", "").ToUpperInvariant();
    }

    /// <summary>Các cert có private key; đọc lại kho mỗi lần gọi.</summary>
    public static List<CertInfo> GetCertInfos()
    {
        var list = new List<CertInfo>();
        foreach (X509Certificate2 cert in ReadStore())
        {
            if (!cert.HasPrivateKey) continue;
            Match mst = Regex.Match(cert.Subject, @"MST:([0-9-]+)");
            var info = new CertInfo
            {
                commonName = cert.GetNameInfo(X509NameType.SimpleName, false),
                taxCode = mst.Success ? mst.Groups[1].Value : null,
                subject = cert.Subject,
                serial = cert.SerialNumber,
                thumbprint = cert.Thumbprint,
                issuer = cert.Issuer,
                notBefore = cert.NotBefore,
                notAfter = cert.NotAfter,
                isExpired = cert.NotAfter < DateTime.Now,
                keyAlgorithm = cert.PublicKey.Oid.FriendlyName
            };
            try
            {
                using (RSA rsa = cert.GetRSAPublicKey())
                    if (rsa != null) info.keyAlgorithm = "RSA " + rsa.KeySize;
                var csp = cert.PrivateKey as ICspAsymmetricAlgorithm;
                if (csp != null)
                {
                    info.isUsbToken = csp.CspKeyContainerInfo.HardwareDevice || csp.CspKeyContainerInfo.Removable;
                    info.providerName = csp.CspKeyContainerInfo.ProviderName;
                }
            }
            catch (Exception ex) { AppLog.Error("Đọc khóa của cert " + cert.SerialNumber + " lỗi", ex); }
            list.Add(info);
        }
        return list;
    }

    public static void ClearCertCache()
    {
        lock (_lock) _cache.Clear();
    }

    /// <summary>Cert có serial khớp (bỏ qua hoa/thường và khoảng trắng), null nếu không có.</summary>
    public static X509Certificate2 LoadCertBySerial(string serial)
    {
        string key = NormalizeSerial(serial);
        if (key.Length == 0) return null;
        lock (_lock)
        {
            X509Certificate2 cached;
            if (_cache.TryGetValue(key, out cached)) return cached;
            foreach (X509Certificate2 cert in ReadStore())
            {
                if (NormalizeSerial(cert.SerialNumber) == key)
                {
                    _cache[key] = cert;
                    return cert;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Trả "0" nếu cert đã hết hạn; cert chỉ khác null khi tìm thấy và có private key.
    /// </summary>
    public static string TryLoadCertForSigning(string serial, out X509Certificate2 cert)
    {
        cert = null;
        X509Certificate2 found = LoadCertBySerial(serial);
        if (found == null) return null;
        if (found.NotAfter < DateTime.Now) return "0";
        if (found.HasPrivateKey) cert = found;
        return null;
    }
}
