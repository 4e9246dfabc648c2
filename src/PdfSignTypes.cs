/// <summary>
/// Các kiểu dữ liệu cho ký số PDF.
/// </summary>
public class PdfSignOptions
{
    /// <summary>
    /// May carry a data-URL prefix; PdfSigner drops everything up to the first comma before
    /// decoding.
    /// </summary>
    public string base64pdf { get; set; }
    public string hashalg { get; set; }
    /// <summary>
    /// Null or 0 gives an invisible field; 1 gives text, 2 an image, 3 both; any other value places
    /// the box with no custom appearance.
    /// </summary>
    public int? typesignature { get; set; }
    public string signaturename { get; set; }
    public string base64image { get; set; }
    public string textout { get; set; }
    public int? pagesign { get; set; }
    public int? xpoint { get; set; }
    public int? ypoint { get; set; }
    public int? width { get; set; }
    public int? height { get; set; }
}

public class PdfHashSignOptions
{
    public string base64hash { get; set; }
    public string hashalg { get; set; }
    public int? tsp { get; set; }
}

public class PdfSignResult
{
    public bool Success { get; set; }
    public string Base64Signed { get; set; }
    /// <summary>
    /// LocalApiServer reads "0" here as an expired certificate; PdfSigner's own failures leave it
    /// null.
    /// </summary>
    public string ErrorCode { get; set; }
    /// <summary>
    /// PdfSigner sets 1000 on success and 0 on failure, and Error the reverse, 0 and 1.
    /// </summary>
    public int Status { get; set; }
    public string Description { get; set; }
    public int Error { get; set; }
}

public class PdfHashSignResult
{
    public bool Success { get; set; }
    public string Base64Signature { get; set; }
    public string ErrorCode { get; set; }
    public int Status { get; set; }
    public string Description { get; set; }
    public int Error { get; set; }
}
