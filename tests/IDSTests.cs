using System;
using System.Net;
using System.Net.Sockets;
using Stubs;
using TalbeLor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// IDS as MainWindow calls it, against the stand-in server started in this process.
    /// </summary>
    public class IDSTests
    {
        /// <summary>
        /// Runs once when the class is first used, so every test shares one server and its seeded
        /// data.
        /// </summary>
        private static readonly string baseUrl = StartServer();

        /// <summary>
        /// Port 0 lets the system pick an unused port; the listener is stopped so the port can be
        /// bound again.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string StartServer()
        {
            string url = "http://localhost:" + FreePort();
            // The listening prefix ends in a slash; the returned base URL does not.
            new Server(AppDomain.CurrentDomain.BaseDirectory + "/data.json").Start(url + "/");
            return url;
        }

        /// <summary>
        /// The main window's sign-in sequence with the seeded user.
        /// </summary>
        private static IDS SignIn()
        {
            // Each step needs the one before: the handle gives the secret, which leads to the
            // versioned secret.
            IDS ids = new IDS(baseUrl);
            Assert.Equal(0, ids.OTPRequestSelect("patient", "motdepasse"));
            AskSecretHandleOut handle = ids.OTPAskSecretHandle("TalbeLor");
            Assert.Equal(0, handle.status);
            Assert.Equal(0, ids.OTPGetUserSecret(handle.secret));
            Assert.True(ids.ExecuteFastLogin("patient", "motdepasse", ids.secretInfo.versioned_secret));
            return ids;
        }

        [Fact]
        public void SignInThenDevicesListGivesTheSeededDevicesAndPatient()
        {
            GetDevicesListOut list = SignIn().GetDevicesList();

            Assert.Equal(0, list.error);
            Assert.Equal(new[] { "Tensiomètre", "Balance" }, list.devices.ConvertAll(d => d.name));
            Assert.Equal("Avez-vous pris votre traitement ce matin ?", list.devices[0].questions);
            // A device without questions gives null, not an empty string.
            Assert.Null(list.devices[1].questions);
            Assert.Equal(170, list.patient.height);
            Assert.Equal(72, list.patient.weight);

            // Accented credentials reach the server as the UTF-8 the body declares, whatever the code page.
            Assert.Equal(0, new IDS(baseUrl).OTPRequestSelect("hélène", "mot de passe à accents"));
        }

        [Fact]
        public void SignInIsRefusedOnAWrongPasswordOrSecret()
        {
            IDS ids = new IDS(baseUrl);
            Assert.Equal(1, ids.OTPRequestSelect("patient", "faux"));
            Assert.Equal("Identifiant ou mot de passe incorrect", ids.requestSelectInfo.denial_reason);

            // ExecuteFastLogin stops only on -9: the wrong code shows in the next call.
            Assert.True(ids.ExecuteFastLogin("patient", "motdepasse", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ"));
            Assert.Equal(1, ids.GetDevicesList().error);
        }

        [Fact]
        public void ResultsHoldOnlyTheDatesInTheRange()
        {
            // dateFrom is inclusive, since the entry dated that day is kept; entries come one per
            // line.
            string result = SignIn().GetResults(new GetResultsIn { dateFrom = "2026-10-15", dateTo = "2026-11-30" });

            Assert.Equal("2026-10-15 : 170 cm, 74 kg\n2026-11-02 : 170 cm, 72 kg", Newtonsoft.Json.JsonConvert.DeserializeObject<GetResultsOut>(result).result);
        }

        [Fact]
        public void VersionOnceSignedInAndNothingAfterLogout()
        {
            IDS ids = SignIn();
            Assert.Equal(42, ids.GetRaltanixVersion());

            Assert.Equal(0, ids.Logout());
            Assert.Equal(1, ids.GetDevicesList().error);
            // After logout the version call gives -9, while the devices list gives error 1.
            Assert.Equal(-9, ids.GetRaltanixVersion());
        }

        [Fact]
        public void ServerOutOfReach()
        {
            // A free port with nothing listening, so every call fails to connect.
            IDS ids = new IDS("http://localhost:" + FreePort());

            // Each call reports the failure its own way: false, an exception, null or -9.
            Assert.False(ids.ExecuteFastLogin("patient", "motdepasse", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ"));
            Exception e = Assert.Throws<Exception>(() => ids.GetDevicesList());
            Assert.Equal("Impossible de communiquer avec le serveur. Vérifiez votre connexion internet", e.Message);
            Assert.Null(ids.GetResults(new GetResultsIn { dateFrom = "2026-01-01", dateTo = "2026-12-31" }));
            Assert.Equal(-9, ids.Logout());
        }
    }
}
