/*
 * Runs a one-shot loopback HTTP listener for license activation. The constructor binds a local
 * port. Url builds the portal address, carrying that port, a random state and a SHA-256 challenge
 * of a secret verifier. WaitForCallback waits for the browser to come back, then posts the
 * callback's code with the state and verifier to the portal and takes the license from its JSON
 * reply. Callers read Url, send the user there, then call WaitForCallback on the same instance,
 * because the port and both tokens live in its fields; cancelling the token stops the listener and
 * aborts any open connection or request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace LicenseActivation {
    internal sealed class ActivationListener : IDisposable {
        /// <summary>
        /// Accepts only this exact request line; the state group is 43 characters because NewToken
        /// encodes 32 bytes as unpadded base64url, and \A and \z reject any text before or after.
        /// </summary>
        static readonly Regex Callback = new Regex("\\AGET /dalrario/activate\\?state=([A-Za-z0-9_-]{43})&code=([A-Za-z0-9_-]{1,1024}) HTTP/1\\.[01]\\z");
        // DALRARIO_LICENSE_PORTAL points the portal at another address, such as a stand-in on this machine.
        static readonly string Site = Environment.GetEnvironmentVariable("DALRARIO_LICENSE_PORTAL") ?? "https://license-portal.example";
        /// <summary>
        /// Port 0 lets the system choose a free port, which the constructor reads back; binding to
        /// loopback accepts only connections made to 127.0.0.1.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// The state goes out in Url and must come back in the callback, while the verifier is sent
        /// only in the RedeemCode POST.
        /// </summary>
        readonly string verifier = NewToken(), state = NewToken();
        readonly int port;

        internal ActivationListener() {
            // Allows a backlog of 4 pending connections.
            listener.Start(4);
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        internal string Url {
            get {
                string challenge;
                using (SHA256 sha256 = SHA256.Create())
                    challenge = Base64Url(sha256.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
                return Site + "/activate?port=" + port + "&state=" + state + "&challenge=" + challenge;
            }
        }

        static string Base64Url(byte[] data) {
            // For example, 32 bytes give 44 base64 characters ending in one '=', which is trimmed
            // to 43, with '+' and '/' swapped for the URL-safe '-' and '_'.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static string NewToken() {
            byte[] data = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(data);
            return Base64Url(data);
        }

        internal string WaitForCallback(CancellationToken token) {
            // Cancellation calls Dispose, which stops the listener and makes a blocked
            // AcceptTcpClient throw; the catches turn that into OperationCanceledException and
            // rethrow any other failure.
            using (CancellationTokenRegistration registration = token.Register(Dispose)) {
                while (!token.IsCancellationRequested) {
                    TcpClient client;
                    try {
                        client = listener.AcceptTcpClient();
                    } catch (SocketException) {
                        token.ThrowIfCancellationRequested();
                        throw;
                    } catch (InvalidOperationException) {
                        token.ThrowIfCancellationRequested();
                        throw;
                    }
                    using (client)
                    using (CancellationTokenRegistration timeout = token.Register(client.Close)) {
                        // With 2-second timeouts, a stalled client makes ReadByte throw
                        // IOException, so that client is skipped and accepting goes on.
                        client.ReceiveTimeout = 2000;
                        client.SendTimeout = 2000;
                        NetworkStream stream = client.GetStream();
                        string code;
                        try {
                            code = ReadCode(stream);
                        } catch (IOException) {
                            continue;
                        }
                        if (code == null) {
                            // A wrong or incomplete request gets a 404 and listening continues, so
                            // a stray request does not end the activation.
                            Respond(stream, "404 Not Found", "Open Activate Pro from DalraRio Desktop to try again.");
                            continue;
                        }
                        try {
                            // Any failure while redeeming answers 400 to the browser and then
                            // propagates, ending the wait.
                            string license = RedeemCode(code, token);
                            Respond(stream, "200 OK", "Sign-in finished. Return to DalraRio Desktop.");
                            return license;
                        } catch {
                            Respond(stream, "400 Bad Request", "Activation could not finish. Return to DalraRio Desktop to try again.");
                            throw;
                        }
                    }
                }
            }
            // The loop condition only fails once cancellation is requested, so this throws
            // OperationCanceledException.
            token.ThrowIfCancellationRequested();
            throw new InvalidOperationException("Activation did not finish.");
        }

        string ReadCode(Stream stream) {
            byte[] request = new byte[8192];
            for (int i = 0; i < request.Length; i++) {
                int read = stream.ReadByte();
                if (read < 0) return null;
                request[i] = (byte)read;
                // Reading stops at the first CR LF CR LF (13, 10, 13, 10), the end of the headers;
                // no body is read.
                if (i < 3 || request[i - 3] != 13 || request[i - 2] != 10 || request[i - 1] != 13 || request[i] != 10) continue;
                string[] lines = Encoding.ASCII.GetString(request, 0, i + 1).Split(new[] { "\r\n" }, StringSplitOptions.None);
                Match match = Callback.Match(lines[0]);
                if (match.Success && match.Groups[1].Value == state && Array.Exists(lines, IsLoopbackHost))
                    return match.Groups[2].Value;
                return null;
            }
            // Reaching 8192 bytes without a blank line gives null, which is answered with a 404.
            return null;
        }

        static void Respond(Stream stream, string status, string message) {
            byte[] body = Encoding.UTF8.GetBytes(message);
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
            // Write failures are ignored, because the browser may have gone or cancellation may
            // have closed the client.
            try {
                stream.Write(header, 0, header.Length);
                stream.Write(body, 0, body.Length);
            } catch (IOException) {
            } catch (ObjectDisposedException) {
            }
        }

        string RedeemCode(string code, CancellationToken token) {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4096 };
            byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(new { code, state, verifier }));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Site + "/api/pro/activate");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.ContentLength = body.Length;
            // Redirects are not followed.
            request.AllowAutoRedirect = false;
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            // Cancellation aborts the request; the resulting WebException is turned into
            // OperationCanceledException by the first line of the catch.
            using (CancellationTokenRegistration cancellation = token.Register(request.Abort))
            try {
                using (Stream input = request.GetRequestStream())
                    input.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream output = response.GetResponseStream()) {
                    if (response.StatusCode != HttpStatusCode.OK) throw new IOException("DalraRio could not return the license.");
                    // The buffer is one byte larger than the limit, so reading stops at 4097 and
                    // any reply over 4096 bytes is rejected.
                    byte[] data = new byte[4097];
                    int count, total = 0;
                    while (total < data.Length && (count = output.Read(data, total, data.Length - total)) > 0) total += count;
                    if (total > 4096) throw new IOException("DalraRio returned an invalid response.");
                    Dictionary<string, string> result = serializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(data, 0, total));
                    string license;
                    // The reply must be a JSON object with a string "license" entry.
                    if (result == null || !result.TryGetValue("license", out license)) throw new IOException("DalraRio did not return a license.");
                    return license;
                }
            } catch (WebException ex) {
                token.ThrowIfCancellationRequested();
                using (HttpWebResponse response = ex.Response as HttpWebResponse) {
                    // A 403 returns null instead of throwing, and WaitForCallback answers 200 and
                    // returns that null; a 401 gets the expiry message, and any other status or
                    // network failure gets the connection message wrapping the original exception.
                    if (response != null && response.StatusCode == HttpStatusCode.Forbidden) return null;
                    if (response != null && response.StatusCode == HttpStatusCode.Unauthorized) throw new IOException("The sign-in expired. Choose Activate Pro to try again.");
                }
                throw new IOException("Could not reach DalraRio activation. Check your connection and try again.", ex);
            }
        }

        public void Dispose() {
            // Also runs through the cancellation registration in WaitForCallback; stopping the
            // listener releases the port.
            listener.Stop();
        }

        bool IsLoopbackHost(string line) {
            return string.Equals(line, "Host: 127.0.0.1:" + port, StringComparison.OrdinalIgnoreCase);
        }
    }
}
