/*
 * PortalFixture starts a loopback licence-portal script once per test class and publishes the
 * first line the script prints through DALRARIO_LICENSE_PORTAL before the tests run. Each test
 * first starts ActivationListener.WaitForCallback on a background task, then sends requests to the
 * listener's local callback the way a browser would. Browse returns the status and body even for
 * error responses. The tests check how the wait ends: with null, with an IOException, or by
 * cancellation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using LicenseActivation;
using Xunit;

namespace DalraRio.Tests
{
    /// <summary>The licence-portal stand-in on loopback, with DALRARIO_LICENSE_PORTAL pointing at it.</summary>
    public sealed class PortalFixture : IDisposable
    {
        private readonly Process portal;

        public PortalFixture()
        {
            portal = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Programs.Root, "stubs", "license-portal", "portal.py") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // ReadLine blocks until the portal prints its first line. If the script exits first,
            // the value is null, which leaves the variable unset.
            Environment.SetEnvironmentVariable("DALRARIO_LICENSE_PORTAL", portal.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            portal.Kill();
            portal.Dispose();
        }
    }

    /// <summary>Activate Pro through ActivationListener, with a browser that follows redirects.</summary>
    public class ActivationTests : IClassFixture<PortalFixture>
    {
        private static string Browse(string url, out HttpStatusCode status)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // With no proxy, the loopback requests go straight to the listener.
            request.Proxy = null;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // GetResponse throws WebException for 4xx and 5xx statuses. Its Response still
                // carries the status and body that the tests assert on.
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                status = response.StatusCode;
                return reader.ReadToEnd();
            }
        }

        private static string Callback(ActivationListener listener, string state, string code)
        {
            var query = HttpUtility.ParseQueryString(new Uri(listener.Url).Query);
            // The port and state come from the query of the listener's Url. A given state replaces
            // the real one, and null keeps it.
            return "http://127.0.0.1:" + query["port"] + "/dalrario/activate?state=" + (state ?? query["state"]) + "&code=" + code;
        }

        [Fact]
        public void RefusedSignInFinishesWithNoLicence()
        {
            using (var listener = new ActivationListener())
            {
                Task<string> license = Task.Run(() => listener.WaitForCallback(CancellationToken.None));
                HttpStatusCode status;
                string page = Browse(listener.Url, out status);
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.StartsWith("Sign-in finished", page);
                // Result blocks until WaitForCallback returns, so this checks that a refused
                // sign-in ends the wait with null.
                Assert.Null(license.Result);
            }
        }

        [Fact]
        public void WrongStateWaitsOnCancelEndsAndUnknownCodeFails()
        {
            HttpStatusCode status;
            using (var listener = new ActivationListener())
            {
                Task<string> license = Task.Run(() => listener.WaitForCallback(CancellationToken.None));
                // A 43-character state of A's gets a 404. The listener keeps waiting, which the
                // 200 ms Wait shows by returning false.
                Browse(Callback(listener, new string('A', 43), "code"), out status);
                Assert.Equal(HttpStatusCode.NotFound, status);
                Assert.False(license.Wait(200));
                // A code the portal never issued reaches its 401: the sign-in expired.
                Browse(Callback(listener, null, "never-issued"), out status);
                Assert.Equal(HttpStatusCode.BadRequest, status);
                var error = Assert.Throws<AggregateException>(() => license.Wait());
                Assert.IsType<IOException>(error.InnerException);
                Assert.Contains("sign-in expired", error.InnerException.Message);
            }
            using (var listener = new ActivationListener())
            using (var cancel = new CancellationTokenSource())
            {
                Task<string> license = Task.Run(() => listener.WaitForCallback(cancel.Token));
                // After 200 ms the token is cancelled, and the wait must end with
                // OperationCanceledException or a subclass such as TaskCanceledException.
                cancel.CancelAfter(200);
                var error = Assert.Throws<AggregateException>(() => license.Wait());
                Assert.IsAssignableFrom<OperationCanceledException>(error.InnerException);
            }
        }
    }
}
