/*
 * Wraps HTTPS calls to a Visionline web service under "/api/", holding one signed session at a
 * time. SendRequest is the entry point: when no access key is held it first POSTs the credentials
 * to "/session" through createSession, then sends the call through makeRequest and hands any
 * failure to handleError, which says whether to retry, return null or throw, over at most three
 * tries. makeRequest signs each authorised request with HMAC-SHA1 and turns every outcome into a
 * RequestResult rather than throwing. The session id and key and the server-supplied timestamp are
 * shared state, rewritten by createSession, ClearCurrentSession and every response.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using System.Collections.Specialized;

namespace VisionlineCommon
{
    public class VisionlineWebService
    {
        #region Variables

        // Logging
        private IR.Integration.Util.LoggingOracle loggingOracle = null;

        // VisionlineWebService connection details
        private string address = "localhost";
        private int port = 443;
        private Credentials credentials = new Credentials("", "");

        // VisionlineWebService authentication variables
        private SessionDetails sessionDetails = new SessionDetails();
        /// <summary>
        /// Holds an absolute UTC time, not a difference: it is sent as the request timestamp and
        /// replaced by the server's timestamp header after each response.
        /// </summary>
        private DateTime clockOffset = DateTime.UtcNow;

        #endregion

        #region Constructors and Destructor

        public VisionlineWebService(string address, int port, string username, string password, IR.Integration.Util.LoggingOracle loggingOracle)
        {
            this.address = address;
            this.port = port;
            this.credentials = new Credentials(username, password);
            this.loggingOracle = loggingOracle;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the response body on success and null when handleError declines to go on, for
        /// example on a 404 or a timeout. It throws when no session can be made or the error is
        /// unrecoverable. Only try index 2 passes lastAttempt true to handleError.
        /// </summary>
        public string SendRequest(string method, string path, NameValueCollection parameters, string body, int timeout)
        {
            int tryCount = 3;

            for (int tryNumber = 0; tryNumber < tryCount; tryNumber++)
            {
                RequestResult result;

                // A non-blank key short-circuits the check, so createSession runs only when no
                // session is held, and only then is lastAttempt assigned.
                if (!string.IsNullOrWhiteSpace(sessionDetails.accessKey) || this.createSession(out bool lastAttempt))
                {
                    result = makeRequest(method, path, parameters, body, timeout);
                }
                else
                {
                    // lastAttempt true means createSession saw a quiet failure such as a 404 or
                    // timeout, which is retried on tries 0 and 1 and thrown on try 2. When
                    // createSession caught a thrown error, lastAttempt is false and this throws at
                    // once.
                    if (lastAttempt && tryNumber != tryCount - 1)
                    {
                        continue;
                    }

                    throw new Exception("Unable to create VisionlineWebService session");
                }

                if (!result.Success)
                {
                    // Failures from makeRequest are RequestResultError, and a null cast would make
                    // handleError throw. A true return, after a 40101 log or a cleared session,
                    // loops to another try, which makes a new session if the key was cleared.
                    if (!this.handleError(result as RequestResultError, tryNumber >= tryCount - 1))
                    {
                        return null;
                    }
                    continue;
                }

                return result.Body;
            }
            return null;
        }

        /// <summary>
        /// Best effort: the DELETE and any exception are ignored, but the key is always blanked so
        /// the next SendRequest creates a fresh session. The timestamp falls back to the local UTC
        /// clock.
        /// </summary>
        public void ClearCurrentSession()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(sessionDetails.accessKey))
                {
                    this.makeRequest("DELETE", "/session/" + sessionDetails.id, new NameValueCollection(), "", (int)TimeSpan.FromMinutes(2).TotalMilliseconds);
                }
                clockOffset = DateTime.UtcNow;
            }
            catch (Exception)
            {
            }

            this.sessionDetails.accessKey = "";
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Sent unsigned (authorised false) because no key exists yet. handleError gets lastAttempt
        /// true, so it either returns, on a 404 or a timeout, giving false with lastAttempt true,
        /// or throws, which is logged and gives false with lastAttempt false.
        /// </summary>
        private bool createSession(out bool lastAttempt)
        {
            lastAttempt = true;

            var result = makeRequest("POST", "/session", new NameValueCollection(), JsonConvert.SerializeObject(credentials), (int)TimeSpan.FromMinutes(2).TotalMilliseconds, false);

            if (!result.Success && result is RequestResultError)
            {
                try
                {
                    handleError(result as RequestResultError, true);
                    return false;
                }
                catch (Exception e)
                {
                    this.loggingOracle.Log(IR.Integration.Util.LoggingOracle.LogLevel.Error, "Error Creating Session for " + address + ": ", e);
                    lastAttempt = false;
                    return false;
                }
            }

            // The JSON reply supplies the id and access key that makeRequest signs with.
            sessionDetails = JsonConvert.DeserializeObject<SessionDetails>(result.Body);

            return true;
        }

        /// <summary>
        /// Returns true to ask for a retry and false to give up quietly, and throws for anything
        /// else. A JSON error body is tried first, and parse failures are swallowed so errorData
        /// stays null. Codes 40101 and 40103 retry only when this is not the last attempt, and
        /// 40103 also drops the session. A 404 status always gives false.
        /// </summary>
        private bool handleError(RequestResultError result, bool lastAttempt)
        {
            if (result == null)
            {
                throw new Exception("Unable to make request to VisionlineWebService");
            }

            ErrorData errorData = null;

            try
            {
                if (!string.IsNullOrWhiteSpace(result.Body))
                {
                    errorData = JsonConvert.DeserializeObject<ErrorData>(result.Body);
                }
            }
            catch (Exception)
            {
            }

            if (errorData != null)
            {
                if (errorData.code == 40101 && !lastAttempt)
                {
                    this.loggingOracle.Log(IR.Integration.Util.LoggingOracle.LogLevel.Warning, "Could not authenticate with VisionlineWebService. Attempting to create new Key.");
                }
                else if (errorData.code == 40103 && !lastAttempt)
                {
                    this.loggingOracle.Log(IR.Integration.Util.LoggingOracle.LogLevel.Debug, "Session no longer valid on VisionlineWebService. Attempting to create new session.");
                    this.ClearCurrentSession();
                }
                else if (errorData.status == 404)
                {
                    return false;
                }
                else
                {
                    throw new Exception(string.Format("VisionlineWebService request returned status {0} on Method {1}, URL {2}: {3} (code {4}). Body: {5}", errorData.status, result.Method, result.URL, errorData.message, errorData.code, errorData.developerMessage));
                }
            }
            else if (result.Status == HttpStatusCode.Unauthorized && !lastAttempt)
            {
                this.ClearCurrentSession();
            }
            else
            {
                // A timeout, or an error carrying WebExceptionStatus.Success, ends quietly with
                // false. Any other transport or HTTP failure throws with the raw status and
                // message.
                if (result.ErrorCode == WebExceptionStatus.Timeout || result.ErrorCode == WebExceptionStatus.Success)
                {
                    return false;
                }

                throw new Exception(string.Format("VisionlineWebService request returned status {0} on Method {1}, URL {2}: {3}", result.ErrorCode, result.Method, result.URL, result.ErrorMessage));
            }

            return true;
        }

        /// <summary>
        /// Never throws for network or HTTP errors: these come back as RequestResultError. getURI
        /// runs outside the try, so its exceptions, such as null parameters, reach the caller.
        /// </summary>
        private RequestResult makeRequest(string method, string path, NameValueCollection parameters, string requestBody, int timeout, bool authorised = true)
        {
            var uri = getURI(path, parameters);
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.ServerCertificateValidationCallback = ServerCertificateValidationCallback;

                request.Method = method;
                // The timestamp is the last one the server sent, not the local clock. Format "R"
                // renders it as an RFC 1123 string ending in "GMT", and the same string is then
                // signed.
                request.Date = clockOffset;
                request.Headers.Add("x-amz-security-token", clockOffset.ToString("R"));

                var body = Encoding.UTF8.GetBytes(requestBody);
                string contentTypes = "";
                string contentMD5 = "";

                // A blank body leaves contentMD5 and contentTypes empty, so GET and DELETE sign
                // empty fields in those positions.
                if (!string.IsNullOrWhiteSpace(requestBody))
                {
                    request.ContentLength = body.Length;
                    contentTypes = "application/json";
                    request.ContentType = contentTypes;
                    contentMD5 = Convert.ToBase64String(MD5.Create().ComputeHash(body));

                    request.Headers.Add("Content-MD5", contentMD5);
                }

                if (authorised)
                {
                    // Create the message to sign
                    string stringToSign = method + "\n" + contentMD5 + "\n" + contentTypes + "\n" + request.Headers["x-amz-security-token"] + "\n" + uri.PathAndQuery;

                    // For example, a GET of "/api/doors?x=1" with no body signs
                    // "GET\n\n\n<timestamp>\n/api/doors?x=1". The HMAC key is the UTF-8 bytes of
                    // the access key, and the base64 result goes into "SharedKeyLite
                    // id:signature".
                    HMACSHA1 hmacsha1 = new HMACSHA1(Encoding.UTF8.GetBytes(sessionDetails.accessKey));
                    string messageSignature = Convert.ToBase64String(hmacsha1.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));

                    request.Headers.Add("Authorization", "SharedKeyLite " + sessionDetails.id + ":" + messageSignature);
                }

                if (!string.IsNullOrWhiteSpace(requestBody))
                {
                    // The body is written only after every header is set, since HttpWebRequest
                    // rejects header changes once the request stream is open.
                    Stream stream = request.GetRequestStream();
                    stream.Write(body, 0, body.Length);
                    stream.Close();
                }

                request.Timeout = timeout;

                this.loggingOracle.Log(IR.Integration.Util.LoggingOracle.LogLevel.Debug, "" + method + " " + uri.ToString());

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                {
                    // Success and error responses both move clockOffset to the server's time, so
                    // later signatures use the server's clock.
                    this.SetClockOffset(response.Headers["x-amz-security-token"]);

                    // This throw is caught by the general catch below and becomes an UnknownError
                    // result.
                    if (responseStream == null)
                    {
                        throw new Exception("Invalid response");
                    }

                    using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                    {
                        var responseBody = reader.ReadToEnd();

                        var result = new RequestResultSuccess(method, uri.ToString(), response.StatusCode, responseBody);

                        // The body is logged only for authorised calls, so the session reply that
                        // carries the key is kept out of the log.
                        this.loggingOracle.Log(IR.Integration.Util.LoggingOracle.LogLevel.Debug, "" + method + " " + uri.ToString() + " Successful\n" + (authorised ? responseBody : ""));

                        return result;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // An aborted thread is reported as a success with status Unused and an empty body.
                return new RequestResultSuccess(method, uri.ToString(), HttpStatusCode.Unused, "");
            }
            catch (WebException e)
            {
                this.loggingOracle.Log(IR.Integration.Util.LoggingOracle.LogLevel.Warning, string.Format("VisionlineWebService request error Status {0} on Method {1}, URL {2}", e.Status, method, uri.ToString()), e);

                // The server did answer, so its HTTP status and body are kept for handleError to
                // parse as ErrorData.
                if (e.Response is HttpWebResponse errorResponse)
                {
                    this.SetClockOffset(errorResponse.Headers["x-amz-security-token"]);

                    using (Stream responseStream = errorResponse.GetResponseStream())
                    {
                        if (responseStream == null)
                        {
                            // This is thrown inside a catch block, so the sibling catch
                            // (Exception) does not handle it and it reaches the caller.
                            throw new Exception("Invalid response");
                        }

                        using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            var responseBody = reader.ReadToEnd();
                            var error = new RequestResultError(method, uri.ToString(), e.Status, e.Message);
                            error.Status = errorResponse.StatusCode;
                            error.Body = responseBody;
                            return error;
                        }
                    }
                }

                // No HTTP response exists here, as with connection failures or timeouts, so only
                // the transport status and message are kept.
                return new RequestResultError(method, uri.ToString(), e.Status, e.Message);
            }
            catch (Exception e)
            {
                this.loggingOracle.Log(IR.Integration.Util.LoggingOracle.LogLevel.Warning, "VisionlineWebService unknown error on request Method " + method + " " + uri.ToString(), e);
                return new RequestResultError(method, uri.ToString(), WebExceptionStatus.UnknownError, e.Message);
            }
        }

        private Uri getURI(string path, NameValueCollection parameters)
        {
            var uriBuilder = new UriBuilder("https", address, port);
            uriBuilder.Path = "/api/" + path.TrimStart(new char[] { '/' });

            var q = HttpUtility.ParseQueryString(string.Empty);
            q.Add(parameters);
            uriBuilder.Query = q.ToString();

            return uriBuilder.Uri;
        }

        // Accepts the server certificate so that self-signed certificates are allowed through.
        private bool ServerCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// The fast path strips the text after the last space, such as "GMT", and parses the rest
        /// exactly as UTC. Otherwise a general parse is tried and converted to UTC, and failing
        /// that the local UTC clock is used. A null header goes straight to that local fallback. A
        /// non-null value with no space makes Remove throw ArgumentOutOfRangeException.
        /// </summary>
        private void SetClockOffset(string rfc1123dateString)
        {
            if (rfc1123dateString == null || !DateTime.TryParseExact(rfc1123dateString.Remove(rfc1123dateString.LastIndexOf(" ")), new string[] { "ddd, dd MMM yyyy HH':'mm':'ss" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out this.clockOffset))
            {
                if (DateTime.TryParse(rfc1123dateString, out this.clockOffset))
                {
                    this.clockOffset = this.clockOffset.ToUniversalTime();
                    return;
                }

                this.clockOffset = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Ends the server session by clearing it, with the same best-effort DELETE.
        /// </summary>
        public void Dispose() { this.ClearCurrentSession(); }
        #endregion

        #region Internal Classes

        /// <summary>
        /// Success tells the two subclasses apart. Status and Body are set on errors only when the
        /// server sent a response.
        /// </summary>
        public abstract class RequestResult
        {
            public RequestResult(string method, string url)
            {
                this.Method = method;
                this.URL = url;
            }

            public string Method { get; set; }
            public string URL { get; set; }
            public HttpStatusCode Status { get; set; }
            public string Body { get; set; }
            public bool Success { get; set; }
        }

        public class RequestResultSuccess : RequestResult
        {
            public RequestResultSuccess(string method, string url, HttpStatusCode status, string body)
                : base(method, url)
            {
                this.Status = status;
                this.Body = body;
                this.Success = true;
            }
        }

        /// <summary>
        /// ErrorCode is the WebExceptionStatus from the failed call, or UnknownError for other
        /// exceptions.
        /// </summary>
        public class RequestResultError : RequestResult
        {
            public RequestResultError(string method, string url, WebExceptionStatus errorCode, string errorMessage)
                : base(method, url)
            {
                this.ErrorCode = errorCode;
                this.ErrorMessage = errorMessage;
                this.Success = false;
            }

            public WebExceptionStatus ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
        }

        #endregion
    }
}
