/*
 * Runs a loopback-only HTTP JSON API through which local programs and browser pages list
 * certificates and ask a Signer for text, detached, XML, PDF and PDF-hash signatures. Start
 * launches LoopAsync, which accepts each request and passes it to HandleAsync without awaiting it,
 * so requests overlap. HandleAsync checks the X-Api-Key header, routes on method and lower-cased
 * path, and writes every reply through WriteJson, which also adds CORS headers. A single semaphore
 * serialises all Signer calls. A counter and a timestamp, updated around every /sign request, feed
 * IsBusy and LastSignActivityUtc for outside callers, and Stop cancels the loop and shuts the
 * listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

/// <summary>
/// Each instance owns one HttpListener bound to a single loopback port; every route, CORS rule and
/// signing call goes through HandleAsync.
/// </summary>
public class LocalApiServer
{
    private readonly HttpListener _listener;
    private readonly Signer _signer;
    private readonly string _apiKey;
    /// <summary>
    /// Capacity one, so at most one Signer call runs at a time across all concurrent requests; each
    /// sign route takes it only after its input has passed validation and releases it in a finally
    /// block.
    /// </summary>
    private readonly SemaphoreSlim _signLock;
    /// <summary>
    /// An empty set means any origin is answered with "*" in WriteCors; otherwise only listed
    /// origins are echoed back.
    /// </summary>
    private readonly HashSet<string> _allowedOrigins;
    private CancellationTokenSource _cts;
    private Task _loopTask;
    /// <summary>
    /// Number of /sign requests in flight; it is changed only through Interlocked and read through
    /// Volatile, because several HandleAsync calls run at once.
    /// </summary>
    private int _activeSignRequests;
    /// <summary>
    /// UTC ticks kept as a long so Interlocked can update them; seeded at construction so
    /// LastSignActivityUtc has a value before any request arrives.
    /// </summary>
    private long _lastSignActivityTicks = DateTime.UtcNow.Ticks;

    public int Port { get; private set; }

    /// <summary>
    /// Only configures the listener; nothing is accepted until Start is called.
    /// </summary>
    public LocalApiServer(int port, Signer signer, string apiKey, IEnumerable<string> allowedOrigins = null)
    {
        this.Port = port;
        this._signer = signer;
        this._apiKey = apiKey;
        this._listener = new HttpListener();
        this._listener.Prefixes.Add("http://127.0.0.1:" + this.Port + "/");
        this._signLock = new SemaphoreSlim(1, 1);
        // Origins that differ only in letter case count as one entry, and duplicates in the input
        // collapse.
        this._allowedOrigins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (allowedOrigins != null)
        {
            foreach (var o in allowedOrigins)
            {
                this._allowedOrigins.Add(o);
            }
        }
    }

    /// <summary>
    /// The listener has to be started before the loop runs, because LoopAsync breaks out as soon as
    /// an accept fails while the listener is not listening; Task.Run keeps the caller from blocking
    /// on the loop.
    /// </summary>
    public void Start()
    {
        this._cts = new CancellationTokenSource();
        this._listener.Start();
        this._loopTask = Task.Run(() => this.LoopAsync(this._cts.Token));
    }

    /// <summary>
    /// Each step has its own try, so a failure in one still lets the others run. It does not wait
    /// for _loopTask or for handlers already running, and once Close has disposed the listener this
    /// instance cannot be started again.
    /// </summary>
    public void Stop()
    {
        try
        {
            if (this._cts != null)
            {
                // Cancelling alone does not wake the pending GetContextAsync, which receives no
                // token; stopping the listener below is what makes that accept throw and lets
                // LoopAsync break. Cancelling also aborts any request still waiting on _signLock.
                this._cts.Cancel();
            }
        }
        catch
        {
        }
        try
        {
            if (this._listener.IsListening)
            {
                this._listener.Stop();
            }
        }
        catch
        {
        }
        try
        {
            this._listener.Close();
        }
        catch
        {
        }
    }

    public bool IsBusy
    {
        // True while at least one /sign request is between its increment and its decrement in
        // HandleAsync.
        get { return Volatile.Read(ref this._activeSignRequests) > 0; }
    }

    public DateTime LastSignActivityUtc
    {
        // Interlocked.Read gives an untorn 64-bit read even in a 32-bit process.
        get { return new DateTime(Interlocked.Read(ref this._lastSignActivityTicks), DateTimeKind.Utc); }
    }

    /// <summary>
    /// Accepts contexts until cancellation or until the listener stops.
    /// </summary>
    private async Task LoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext ctx = null;
            try
            {
                ctx = await this._listener.GetContextAsync();
                // Not awaited, so the next accept starts at once and requests run concurrently;
                // HandleAsync catches its own exceptions.
                this.HandleAsync(ctx, token);
            }
            catch
            {
                // An accept error while the listener is still up is swallowed and the loop tries
                // again; once Stop has run, the loop ends here.
                if (!this._listener.IsListening)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Every request ends in exactly one JSON reply, or an abort when even that fails. Non-2xx
    /// codes are used only for auth (401), input validation (400), unknown routes (404) and
    /// exceptions (500); signing failures come back as 200 with ok false.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext ctx, CancellationToken token)
    {
        // Set only after the key check has passed, so the finally block decrements only for
        // requests that were counted.
        bool isSign = false;
        try
        {
            // CORS preflights are answered before the key check because they carry no X-Api-Key
            // header; a preflight gets CORS headers and a 204, and no body.
            if (ctx.Request.HttpMethod == "OPTIONS")
            {
                this.WriteCors(ctx.Request, ctx.Response);
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                return;
            }
            string header = ctx.Request.Headers["X-Api-Key"];
            // An unset or empty configured key rejects every non-OPTIONS request; a missing header
            // is null and never equals the key.
            if (string.IsNullOrEmpty(this._apiKey) || header != this._apiKey)
            {
                await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                {
                    ok = false,
                    error = "UNAUTHORIZED"
                }, 401);
                return;
            }
            // Example: "/Sign/PDF/" becomes "/sign/pdf", and "/" becomes "", which matches no
            // route and gets NOT_FOUND.
            string path = (ctx.Request.Url.AbsolutePath ?? "").TrimEnd('/').ToLowerInvariant();
            // A prefix match that runs before any method check: GET /sign/text or a path such as
            // "/signature" is also counted as sign activity, even though it later gets NOT_FOUND.
            if (path.StartsWith("/sign"))
            {
                isSign = true;
                Interlocked.Increment(ref this._activeSignRequests);
                Interlocked.Exchange(ref this._lastSignActivityTicks, DateTime.UtcNow.Ticks);
            }
            // Health, version and certificate queries never take _signLock, so they answer even
            // while a signature is running.
            if (ctx.Request.HttpMethod == "GET" && path == "/health")
            {
                var health = new
                {
                    ok = true,
                    version = AppInfo.VersionString,
                    supportsDSig = true,
                    standards = new[]
                    {
                        "DSIG",
                        "XADES"
                    },
                    defaultStandard = SignSettings.EffectiveDefault
                };
                await this.WriteJson(ctx.Request, ctx.Response, health, 200);
                return;
            }
            if (ctx.Request.HttpMethod == "GET" && path == "/version")
            {
                var version = new
                {
                    ok = true,
                    current = AppInfo.VersionString,
                    latest = UpdateService.LatestVersion
                };
                await this.WriteJson(ctx.Request, ctx.Response, version, 200);
                return;
            }
            if (ctx.Request.HttpMethod == "GET" && path == "/certs")
            {
                List<CertificateHelper.CertInfo> certs = CertificateHelper.GetCertInfos();
                var certsRes = new
                {
                    ok = true,
                    certs = certs
                };
                await this.WriteJson(ctx.Request, ctx.Response, certsRes, 200);
                return;
            }
            if (ctx.Request.HttpMethod == "POST" && path == "/sign/text")
            {
                // The body is read and validated before the lock, so a malformed request never
                // waits behind a running signature. Malformed JSON makes DeserializeObject throw,
                // which ends in the EXCEPTION 500 reply.
                string text = await ReadBody(ctx.Request);
                SignTextRequest req = JsonConvert.DeserializeObject<SignTextRequest>(text);
                // A JSON body of "null" gives a null request. An empty payload string passes and
                // only a null payload is rejected, while serial must be non-empty.
                if (req == null || string.IsNullOrEmpty(req.serial) || req.payload == null)
                {
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = false,
                        error = "BAD_REQUEST"
                    }, 400);
                    return;
                }
                // If Stop cancels the token while this waits, WaitAsync throws before the try, so
                // Release is not called for a slot that was never taken; the request ends as
                // EXCEPTION 500.
                await this._signLock.WaitAsync(token);
                try
                {
                    string result = this._signer.SignTextOrConfirm(req.payload, req.serial);
                    // The Signer's "0" result is reported as CERT_EXPIRED; this test must come
                    // before the empty check, because "0" is a non-empty string.
                    if (result == "0")
                    {
                        await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                        {
                            ok = false,
                            error = "CERT_EXPIRED"
                        }, 200);
                        return;
                    }
                    if (string.IsNullOrEmpty(result))
                    {
                        await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                        {
                            ok = false,
                            error = "SIGN_FAILED"
                        }, 200);
                        return;
                    }
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = true,
                        signed = result
                    }, 200);
                    return;
                }
                finally
                {
                    this._signLock.Release();
                }
            }
            if (ctx.Request.HttpMethod == "POST" && path == "/sign/detached")
            {
                string detachedJson = await ReadBody(ctx.Request);
                SignDetachedRequest dreq = JsonConvert.DeserializeObject<SignDetachedRequest>(detachedJson);
                if (dreq == null || string.IsNullOrEmpty(dreq.serial) || string.IsNullOrEmpty(dreq.contentBase64))
                {
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = false,
                        error = "BAD_REQUEST"
                    }, 400);
                    return;
                }
                byte[] detachedContent;
                try
                {
                    // Bad base64 is reported as 400 here rather than falling through to the
                    // generic 500; an empty string was already rejected above.
                    detachedContent = Convert.FromBase64String(dreq.contentBase64);
                }
                catch
                {
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = false,
                        error = "BAD_REQUEST"
                    }, 400);
                    return;
                }
                await this._signLock.WaitAsync(token);
                try
                {
                    byte[] detachedData = this._signer.SignDetached(detachedContent, dreq.serial);
                    if (detachedData == null)
                    {
                        await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                        {
                            ok = false,
                            error = "SIGN_FAILED"
                        }, 200);
                        return;
                    }
                    // The Signer's raw bytes are sent back base64-encoded in signed.
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = true,
                        signed = Convert.ToBase64String(detachedData)
                    }, 200);
                    return;
                }
                finally
                {
                    this._signLock.Release();
                }
            }
            if (ctx.Request.HttpMethod == "POST" && path == "/sign/xml")
            {
                string xmlJson = await ReadBody(ctx.Request);
                SignXmlRequest xmlReq = JsonConvert.DeserializeObject<SignXmlRequest>(xmlJson);
                // All four fields are required; standard is optional and is resolved below.
                if (xmlReq == null || string.IsNullOrEmpty(xmlReq.serial) || string.IsNullOrEmpty(xmlReq.payloadBase64) || string.IsNullOrEmpty(xmlReq.xpathdata) || string.IsNullOrEmpty(xmlReq.xpathsign))
                {
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = false,
                        error = "BAD_REQUEST"
                    }, 400);
                    return;
                }
                // Resolve returns null for an unrecognised standard. A missing standard falls back
                // to the configured default.
                string standard = SignSettings.Resolve(xmlReq.standard);
                if (standard == null)
                {
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = false,
                        error = "UNSUPPORTED_STANDARD",
                        message = "standard chỉ nhận DSIG hoặc XADES"
                    }, 400);
                    return;
                }
                await this._signLock.WaitAsync(token);
                try
                {
                    string xmlResult = this._signer.SignXmlBase64(xmlReq.payloadBase64, xmlReq.serial, xmlReq.xpathdata, xmlReq.xpathsign, standard);
                    // The checks run from specific sentinels down to the empty check; any other
                    // non-empty string counts as signed output and is returned unchanged.
                    if (xmlResult == "0")
                    {
                        await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                        {
                            ok = false,
                            error = "CERT_EXPIRED"
                        }, 200);
                        return;
                    }
                    if (xmlResult == "XPATH_DATA_NOT_FOUND")
                    {
                        await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                        {
                            ok = false,
                            error = "XPATH_DATA_NOT_FOUND"
                        }, 200);
                        return;
                    }
                    if (xmlResult == "XPATH_SIGN_PARENT_NOT_FOUND")
                    {
                        await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                        {
                            ok = false,
                            error = "XPATH_SIGN_PARENT_NOT_FOUND"
                        }, 200);
                        return;
                    }
                    // Compared against the constant that XadesSigner exposes, so the string itself
                    // lives in one place.
                    if (xmlResult == XadesSigner.ErrVerifyFailed)
                    {
                        await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                        {
                            ok = false,
                            error = "XADES_VERIFY_FAILED"
                        }, 200);
                        return;
                    }
                    if (string.IsNullOrEmpty(xmlResult))
                    {
                        await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                        {
                            ok = false,
                            error = "SIGN_FAILED"
                        }, 200);
                        return;
                    }
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = true,
                        signed = xmlResult
                    }, 200);
                    return;
                }
                finally
                {
                    this._signLock.Release();
                }
            }
            if (ctx.Request.HttpMethod == "POST" && path == "/sign/pdf")
            {
                string pdfJson = await ReadBody(ctx.Request);
                SignPdfRequest pdfReq = JsonConvert.DeserializeObject<SignPdfRequest>(pdfJson);
                if (pdfReq == null || string.IsNullOrEmpty(pdfReq.serial) || string.IsNullOrEmpty(pdfReq.base64pdf))
                {
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = false,
                        error = "BAD_REQUEST"
                    }, 400);
                    return;
                }
                // A blank hashalg passes and later defaults to SHA-256 in PdfSigner; "sha384", for
                // example, is refused here with 400 before the lock is taken.
                if (!PdfSigner.IsValidHashAlg(pdfReq.hashalg))
                {
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = false,
                        error = "INVALID_HASHALG"
                    }, 400);
                    return;
                }
                await this._signLock.WaitAsync(token);
                try
                {
                    // The serial goes to the Signer as its own argument, because PdfSignOptions
                    // has no serial field.
                    PdfSignResult pdfResult = this._signer.SignPdfBase64(ToPdfSignOptions(pdfReq), pdfReq.serial);
                    // For PDF results the expired-certificate signal is ErrorCode "0", and
                    // Description is forwarded as message.
                    if (pdfResult.ErrorCode == "0")
                    {
                        await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                        {
                            ok = false,
                            error = "CERT_EXPIRED",
                            message = pdfResult.Description
                        }, 200);
                        return;
                    }
                    // Success needs both the flag and a non-empty payload; either one missing
                    // gives SIGN_FAILED.
                    if (!pdfResult.Success || string.IsNullOrEmpty(pdfResult.Base64Signed))
                    {
                        await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                        {
                            ok = false,
                            error = "SIGN_FAILED",
                            message = pdfResult.Description
                        }, 200);
                        return;
                    }
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = true,
                        signed = pdfResult.Base64Signed
                    }, 200);
                    return;
                }
                finally
                {
                    this._signLock.Release();
                }
            }
            if (ctx.Request.HttpMethod == "POST" && path == "/sign/pdf/hash")
            {
                string hashJson = await ReadBody(ctx.Request);
                SignPdfHashRequest hashReq = JsonConvert.DeserializeObject<SignPdfHashRequest>(hashJson);
                if (hashReq == null || string.IsNullOrEmpty(hashReq.serial) || string.IsNullOrEmpty(hashReq.base64hash))
                {
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = false,
                        error = "BAD_REQUEST"
                    }, 400);
                    return;
                }
                if (!PdfSigner.IsValidHashAlg(hashReq.hashalg))
                {
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = false,
                        error = "INVALID_HASHALG"
                    }, 400);
                    return;
                }
                await this._signLock.WaitAsync(token);
                try
                {
                    // The client supplies the digest; only the signature over it comes back, not a
                    // signed PDF.
                    PdfHashSignResult hashResult = this._signer.SignPdfHashBase64(ToPdfHashSignOptions(hashReq), hashReq.serial);
                    if (hashResult.ErrorCode == "0")
                    {
                        await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                        {
                            ok = false,
                            error = "CERT_EXPIRED",
                            message = hashResult.Description
                        }, 200);
                        return;
                    }
                    if (!hashResult.Success || string.IsNullOrEmpty(hashResult.Base64Signature))
                    {
                        await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                        {
                            ok = false,
                            error = "SIGN_FAILED",
                            message = hashResult.Description
                        }, 200);
                        return;
                    }
                    await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                    {
                        ok = true,
                        signed = hashResult.Base64Signature
                    }, 200);
                    return;
                }
                finally
                {
                    this._signLock.Release();
                }
            }
            // Reached for unknown paths and for known paths used with the wrong method, for
            // example GET /sign/pdf.
            await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
            {
                ok = false,
                error = "NOT_FOUND"
            }, 404);
        }
        catch
        {
            // A secondary guard in case the response is already closed or partly written, which
            // makes the second write throw; the response is then aborted so its context is freed.
            try
            {
                await this.WriteJson(ctx.Request, ctx.Response, new ApiResponse
                {
                    ok = false,
                    error = "EXCEPTION"
                }, 500);
            }
            catch
            {
                ctx.Response.Abort();
            }
        }
        finally
        {
            // The timestamp is refreshed before the decrement, so by the time IsBusy turns false
            // LastSignActivityUtc already shows when the last request finished.
            if (isSign)
            {
                Interlocked.Exchange(ref this._lastSignActivityTicks, DateTime.UtcNow.Ticks);
                Interlocked.Decrement(ref this._activeSignRequests);
            }
        }
    }

    private async Task<string> ReadBody(HttpListenerRequest req)
    {
        // Falls back to UTF-8 when the request declares no charset; ContentEncoding would give the
        // system's ANSI code page then.
        var encoding = (req.ContentType ?? "").IndexOf("charset", StringComparison.OrdinalIgnoreCase) >= 0 ? req.ContentEncoding : Encoding.UTF8;
        // Disposing the reader also closes the request's input stream.
        using (StreamReader reader = new StreamReader(req.InputStream, encoding))
        {
            return await reader.ReadToEndAsync();
        }
    }

    /// <summary>
    /// With no Origin header, Allow-Origin is left out. An empty allow-list gives "*", and an
    /// origin not on a non-empty list also gets no Allow-Origin, so a browser will not expose the
    /// reply to that page. The other headers are sent every time.
    /// </summary>
    private void WriteCors(HttpListenerRequest req, HttpListenerResponse res)
    {
        string origin = req.Headers["Origin"];
        if (!string.IsNullOrEmpty(origin))
        {
            if (this._allowedOrigins.Count == 0)
            {
                res.Headers["Access-Control-Allow-Origin"] = "*";
            }
            else if (this._allowedOrigins.Contains(origin))
            {
                res.Headers["Access-Control-Allow-Origin"] = origin;
            }
        }
        // X-Api-Key has to be listed here, or browsers would refuse to send it on cross-origin
        // requests.
        res.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-Api-Key, X-Requested-With";
        res.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
        // 86400 seconds lets a browser cache a preflight result for one day.
        res.Headers["Access-Control-Max-Age"] = "86400";
        // Answers the private-network preflight that some browsers send before a public page may
        // reach a loopback address.
        res.Headers["Access-Control-Allow-Private-Network"] = "true";
    }

    /// <summary>
    /// CORS headers go on every reply, not only on preflights, so browsers can read errors as well.
    /// </summary>
    private async Task WriteJson(HttpListenerRequest req, HttpListenerResponse res, object obj, int statusCode)
    {
        this.WriteCors(req, res);
        res.StatusCode = statusCode;
        res.ContentType = "application/json; charset=utf-8";
        string json = JsonConvert.SerializeObject(obj);
        byte[] buffer = Encoding.UTF8.GetBytes(json);
        // The length is the UTF-8 byte count, not the character count; "ký" is 2 characters but 3
        // bytes.
        res.ContentLength64 = buffer.Length;
        await res.OutputStream.WriteAsync(buffer, 0, buffer.Length);
        // Closing ends the response, so any later write on it throws.
        res.Close();
    }

    /// <summary>
    /// Copies each option field one for one; the serial stays out because the Signer takes it
    /// separately.
    /// </summary>
    private static PdfSignOptions ToPdfSignOptions(SignPdfRequest req)
    {
        return new PdfSignOptions
        {
            base64pdf = req.base64pdf,
            hashalg = req.hashalg,
            typesignature = req.typesignature,
            signaturename = req.signaturename,
            base64image = req.base64image,
            textout = req.textout,
            pagesign = req.pagesign,
            xpoint = req.xpoint,
            ypoint = req.ypoint,
            width = req.width,
            height = req.height
        };
    }

    private static PdfHashSignOptions ToPdfHashSignOptions(SignPdfHashRequest req)
    {
        return new PdfHashSignOptions
        {
            base64hash = req.base64hash,
            hashalg = req.hashalg,
            tsp = req.tsp
        };
    }

    /// <summary>
    /// Newtonsoft binds JSON keys to these properties by name without regard to case; keys that are
    /// absent stay null.
    /// </summary>
    private class SignTextRequest
    {
        public string serial { get; set; }
        public string payload { get; set; }
        public string type { get; set; }
    }

    private class SignXmlRequest
    {
        public string serial { get; set; }
        public string payloadBase64 { get; set; }
        public string xpathdata { get; set; }
        public string xpathsign { get; set; }
        public string standard { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// The nullable ints keep absent fields null, so PdfSigner can apply its defaults (page 1, a
    /// 200 by 80 box, an invisible signature).
    /// </summary>
    private class SignPdfRequest
    {
        public string serial { get; set; }
        public string base64pdf { get; set; }
        public string hashalg { get; set; }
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

    private class SignPdfHashRequest
    {
        public string serial { get; set; }
        public string base64hash { get; set; }
        public string hashalg { get; set; }
        public int? tsp { get; set; }
    }

    private class SignDetachedRequest
    {
        public string serial { get; set; }
        public string contentBase64 { get; set; }
    }

    /// <summary>
    /// With Newtonsoft's default settings null members are still written, so every reply carries
    /// all four keys, for example {"ok":false,"signed":null,"error":"NOT_FOUND","message":null}.
    /// </summary>
    private class ApiResponse
    {
        public bool ok { get; set; }
        public string signed { get; set; }
        public string error { get; set; }
        public string message { get; set; }
    }

}
