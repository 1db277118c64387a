/*
 * Client for a remote authentication and data server. It builds every endpoint URL from one base
 * address and logs in through a three-step one-time-password exchange. It then reuses the session
 * token it receives for cookie-authenticated calls that list devices, upload data, fetch results,
 * log out and read a server version. The token lives in sessionids: OTPRequestSelect sets it first
 * and OTPCheck replaces it, so those calls must run in that order before any call that sends the
 * cookie. Most public calls turn failures into the sentinel -9 or null, while GetDevicesList and
 * SendData let an exception reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Text;
using System.Windows;

namespace TalbeLor
{
    class IDS
    {
        private string _baseUrl;
        /// <summary>
        /// Read once per process from the appSettings key updateUrl; if the key is absent the value
        /// is null, and the upload in NeedUpdate then fails into its catch branch.
        /// </summary>
        private static readonly String updateUrl = ConfigurationManager.AppSettings["updateUrl"];

        private Assembly entryAssembly = Assembly.GetEntryAssembly();

        /// <summary>
        /// These are relative paths; the constructor replaces each one with the base address
        /// prefixed, which readonly fields allow only inside a constructor.
        /// </summary>
        private readonly string urlOtpRequestSelect = "/authenticationids/externalwebservices/restotprequestselect.php";
        private readonly string urlOtpSend = "/authenticationids/externalwebservices/restotpsend.php";
        private readonly string urlOtpCheck = "/authenticationids/externalwebservices/restotpcheck.php";
        private readonly string urlGetUserSecret = "/authenticationids/externalwebservices/restgetusersecret.php";
        private readonly string urlLogout = "/authenticationids/restlogoffservice.php";
        private readonly string urlAskSecretHandle = "/ids/ask-secret-handle.php";
        private readonly string urlGetDevicesList = "/webservices/get-devices-list-from-talbelor";
        private readonly string urlSendData = "/webservices/send-data-from-talbelor";
        private readonly string urlGetResults = "/webservices/get-patient-results/";
        private readonly string urlGetRaltanixVersion = "/ids/get-raltanix-version";

        /// <summary>
        /// Session token from the last OTPRequestSelect or OTPCheck reply; it is sent in request
        /// bodies or as the sessionids cookie.
        /// </summary>
        private string sessionids;
        /// <summary>
        /// Incremented before the request is sent, so failed attempts are counted too.
        /// </summary>
        private int requestCount;
        public OTPGetUserSecretOut secretInfo;
        /// <summary>
        /// Last reply from OTPRequestSelect. CalculateTotp reads its time field, so
        /// OTPRequestSelect must have succeeded first, otherwise this is null and CalculateTotp
        /// throws.
        /// </summary>
        public OTPRequestSelectOut requestSelectInfo;

        public IDS(string baseUrl)
        {
            _baseUrl = baseUrl;
            urlOtpRequestSelect = baseUrl + this.urlOtpRequestSelect;
            urlOtpSend = baseUrl + this.urlOtpSend;
            urlOtpCheck = baseUrl + this.urlOtpCheck;
            urlGetUserSecret = baseUrl + this.urlGetUserSecret;
            urlLogout = baseUrl + this.urlLogout;
            urlAskSecretHandle = baseUrl + this.urlAskSecretHandle;
            urlGetDevicesList = baseUrl + this.urlGetDevicesList;
            urlSendData = baseUrl + this.urlSendData;
            urlGetResults = baseUrl + this.urlGetResults;
            urlGetRaltanixVersion = baseUrl + this.urlGetRaltanixVersion;

            // Sets the protocol for all later ServicePointManager connections in the process to
            // TLS 1.2 only, including those of NeedUpdate and of other IDS instances.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Builds the code from the given secret using the server's time from the login step, not
        /// the local clock; integer division by 1000 drops the remainder, e.g. a time of
        /// 1234567890999 gives 1234567890.
        /// </summary>
        public string CalculateTotp(string secret)
        {
            Totp totp = new Totp(secret);
            return totp.getCode(requestSelectInfo.time / 1000);
        }

        public string getIDSSession()
        {
            return this.sessionids;
        }

        public Boolean NeedUpdate()
        {
            AssemblyName assemblyName = entryAssembly.GetName();
            int version = assemblyName.Version.Major * 1000 + assemblyName.Version.Minor * 100 + assemblyName.Version.Build * 10 + assemblyName.Version.Revision;

            try
            {
                using (WebClient webClient = new WebClient
                {
                    Headers = { { "Content-Type", "application/x-www-form-urlencoded" } }
                })
                {
                    // Sends the packed version as a form field in the system default encoding, and
                    // reads the reply as UTF-8 JSON.
                    byte[] content = webClient.UploadData(updateUrl, "POST", System.Text.Encoding.Default.GetBytes("version=" + version.ToString()));

                    Update update = Newtonsoft.Json.JsonConvert.DeserializeObject<Update>(System.Text.Encoding.UTF8.GetString(content));

                    // An update is reported only when the server number is strictly greater; an
                    // equal or lower number returns false.
                    if (update.version > version)
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                // Any failure, including a missing or malformed reply, shows a dialog and reports
                // that no update is needed.
                MessageBox.Show("Connexion au serveur de mise à jour impossible." + e.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
        }

        /// <summary>
        /// Runs the three OTP steps in the order they depend on. OTPRequestSelect creates the
        /// session and server time, OTPSend asks for the totp mode on that session, and OTPCheck
        /// submits a code computed locally from secret. Only the -9 sentinel stops the sequence;
        /// any other status lets the next step run, and reaching the end returns true.
        /// </summary>
        public bool ExecuteFastLogin(string username, string password, string secret)
        {
            if (OTPRequestSelect(username, password) == -9)
                return false;

            if (OTPSend("totp", true) == -9)
                return false;

            if (OTPCheck(CalculateTotp(secret)) == -9)
                return false;

            return true;
        }

        /// <summary>
        /// Posts a JSON body as UTF-8 and returns the reply decoded as UTF-8, adding the current
        /// token as the sessionids cookie when needIdsCookie is set. Any failure is replaced by one
        /// generic exception, so the original cause is lost; the OTP methods catch it and return
        /// -9.
        /// </summary>
        private string MakeHttpRequest(string url, string parameters, bool needIdsCookie = false)
        {
            try
            {
                requestCount++;
                using (WebClient client = new WebClient())
                {
                    client.Headers["Content-Type"] = "application/json;charset=utf-8;";
                    if (needIdsCookie)
                    {
                        client.Headers.Add(HttpRequestHeader.Cookie, "sessionids=" + sessionids);
                    }
                    byte[] response = client.UploadData(url, "POST", Encoding.UTF8.GetBytes(parameters));
                    return Encoding.UTF8.GetString(response);
                }
            }
            catch (Exception)
            {
                throw new Exception("Impossible de communiquer avec le serveur. Vérifiez votre connexion internet");
            }
        }

        /// <summary>
        /// Unlike MakeHttpRequest, this always sends the session cookie, and on failure it writes
        /// the error message to the console and returns null instead of throwing.
        /// </summary>
        private string MakeHttpGetRequest(string url)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                    client.Headers.Add(HttpRequestHeader.Cookie, "sessionids=" + sessionids);
                    return client.DownloadString(url);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }

        /// <summary>
        /// First login step: posts the credentials, then stores the returned token and the whole
        /// reply, whose time CalculateTotp needs. The server status is returned as is. -9 means the
        /// call or the parsing failed, and in that case neither field changes.
        /// </summary>
        public int OTPRequestSelect(string username, string password)
        {
            OTPRequestSelectIn OTPRequestSelectIn = new OTPRequestSelectIn();
            OTPRequestSelectIn.authentifier = username;
            OTPRequestSelectIn.password = password;
            try
            {
                OTPRequestSelectOut OTPRequestSelectOut = Newtonsoft.Json.JsonConvert.DeserializeObject<OTPRequestSelectOut>(MakeHttpRequest(urlOtpRequestSelect, Newtonsoft.Json.JsonConvert.SerializeObject(OTPRequestSelectIn)));
                sessionids = OTPRequestSelectOut.sessionids;
                this.requestSelectInfo = OTPRequestSelectOut; 

                return  OTPRequestSelectOut.status;  
            } 
            catch (Exception)
            {
                return -9;
            }
        }

        /// <summary>
        /// Posts the current token and the mode, and returns the server status or -9 on failure; no
        /// state is changed.
        /// </summary>
        public int OTPSend(string mode, bool calculateTotp = false)
        {
            OTPSendIn OTPSendIn = new OTPSendIn();
            OTPSendIn.sessionids = sessionids;
            OTPSendIn.mode = mode;

            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<OTPSendOut>(MakeHttpRequest(urlOtpSend, Newtonsoft.Json.JsonConvert.SerializeObject(OTPSendIn))).status;
            }
            catch (Exception)
            {
                return -9;
            }
        }

        /// <summary>
        /// Submits the code; the returned token replaces sessionids whatever the status, so every
        /// later cookie call uses the token from this step.
        /// </summary>
        public int OTPCheck(string validation_code)
        {
            OTPCheckIn OTPCheckIn = new OTPCheckIn();
            OTPCheckIn.sessionids = sessionids;
            OTPCheckIn.otp = validation_code;
            
            try
            {
                OTPCheckOut OTPCheckOut = Newtonsoft.Json.JsonConvert.DeserializeObject<OTPCheckOut>(MakeHttpRequest(urlOtpCheck, Newtonsoft.Json.JsonConvert.SerializeObject(OTPCheckIn)));
                sessionids = OTPCheckOut.sessionids;

                return  OTPCheckOut.status;
            }
            catch (Exception)
            {
                return -9;
            }
        }

        /// <summary>
        /// Sends the token twice, as auth_cookie in the body and as the cookie, and returns the
        /// parsed reply, or null when the call fails.
        /// </summary>
        public AskSecretHandleOut OTPAskSecretHandle(string requester)
        {
            AskSecretHandleIn AskSecretHandleIn = new AskSecretHandleIn();
            AskSecretHandleIn.requester = requester;
            AskSecretHandleIn.auth_cookie = sessionids;

            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<AskSecretHandleOut>(MakeHttpRequest(urlAskSecretHandle, Newtonsoft.Json.JsonConvert.SerializeObject(AskSecretHandleIn), true));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the whole reply in secretInfo before returning its status; on -9 secretInfo keeps
        /// its earlier value.
        /// </summary>
        public int OTPGetUserSecret(string secretHandle)
        {
            OTPGetUserSecretIn OTPGetUserSecretIn = new OTPGetUserSecretIn();
            OTPGetUserSecretIn.secret_handle = secretHandle;

            try
            {
                OTPGetUserSecretOut OTPGetUserSecretOut = Newtonsoft.Json.JsonConvert.DeserializeObject<OTPGetUserSecretOut>(MakeHttpRequest(urlGetUserSecret, Newtonsoft.Json.JsonConvert.SerializeObject(OTPGetUserSecretIn), true));
                secretInfo = OTPGetUserSecretOut;

                return OTPGetUserSecretOut.status;
            }
            catch (Exception)
            {
                return -9;
            }
        }


        /// <summary>
        /// Posts an empty body with the cookie. There is no catch here, so a network failure
        /// reaches the caller as the generic exception from MakeHttpRequest.
        /// </summary>
        public GetDevicesListOut GetDevicesList()
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<GetDevicesListOut>(MakeHttpRequest(urlGetDevicesList, "", true));
        }

        /// <summary>
        /// Starts an asynchronous POST of the serialized data with the session cookie and returns
        /// without waiting; progress and completion are reported through the two mainWindow
        /// handlers. Errors raised while setting up the request are rethrown as the same generic
        /// exception MakeHttpRequest uses.
        /// </summary>
        public void SendData(SendDataIn data, MainWindow mainWindow)
        {
            try
            {
                WebClient client = new WebClient();
                client.Headers["Content-Type"] = "application/json;charset=utf-8;";
                client.Headers.Add(HttpRequestHeader.Cookie, "sessionids=" + sessionids);

                byte[] ps = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(data));
                client.UploadDataAsync(new Uri(urlSendData), "POST", ps);
                client.UploadProgressChanged += new UploadProgressChangedEventHandler(mainWindow.Client_UploadProgressChanged);
                client.UploadDataCompleted += new UploadDataCompletedEventHandler(mainWindow.Client_UploadDataCompleted);
                client.Dispose();
            }
            catch
            {
                throw new Exception("Impossible de communiquer avec le serveur. Vérifiez votre connexion internet");
            }
        }

        public string GetResults(GetResultsIn data)
        {
            try
            {
                // The dates are appended as path segments without encoding, e.g. dateFrom A and
                // dateTo B give .../get-patient-results/A/B. The reply is returned as raw text, or
                // null on failure.
                return MakeHttpGetRequest(urlGetResults + data.dateFrom + "/" + data.dateTo);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public int Logout()
        {
            try
            {
                // Posts an empty body with the cookie; sessionids is not cleared here.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Logout>(MakeHttpRequest(urlLogout, "", true)).status;
            }
            catch (Exception)
            {
                return -9;
            }
        }

        public int GetRaltanixVersion()
        {
            try
            {
                // The version number from the version endpoint, or -9 on any failure.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<RaltanixVersionResult>(MakeHttpRequest(urlGetRaltanixVersion, "", true)).version;
            }
            catch (Exception)
            {
                return -9;
            }
        }
    }

    /// <summary>
    /// Request and reply shapes for the JSON calls above; properties are serialized under their
    /// names as written, so renaming one changes the field name on the wire.
    /// </summary>
    class OTPRequestSelectIn
    {
        public string authentifier { get; set; }
        public string password { get; set; }
    }

    class OTPRequestSelectOut
    {
        public string counter { get; set; }
        public string denial_reason { get; set; }
        public List<string> modes { get; set; }
        public string ou_identifier { get; set; }
        public string sessionids { get; set; }
        public int status { get; set; }
        /// <summary>
        /// With Ignore, a JSON null leaves time at 0, and CalculateTotp would then use 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ulong time { get; set; }
    }

    class OTPSendIn
    {
        public string sessionids { get; set; }
        public string mode { get; set; }
    }


    class OTPSendOut
    {
        public int status { get; set; }
    }

    class OTPCheckIn
    {
        public string sessionids { get; set; }
        public string otp { get; set; }
    }

    class OTPCheckOut
    {
        public int status { get; set; }
        public string sessionids { get; set; }
    }

    class AskSecretHandleIn
    {
        public string requester { get; set; }
        public string auth_cookie { get; set; }
    }

    class AskSecretHandleOut
    {
        public string secret { get; set; }
        public int status { get; set; }
        public string error { get; set; }
    }

    class OTPGetUserSecretIn
    {
        public string secret_handle { get; set; }
    }

    class OTPGetUserSecretOut
    {
        public string versioned_secret { get; set; }
        public string secret_identifier { get; set; }
        public int status { get; set; }
    }

    class GetDevicesListOut
    {
        /// <summary>
        /// With Ignore on this int, a null in the reply leaves error at 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int error { get; set; }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<GetDevicesListDevices> devices { get; set; }

        public Patient patient { get; set; }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string app_domain { get; set; }
    }

    /// <summary>
    /// The nullable ints keep a missing or null height or weight as null rather than 0.
    /// </summary>
    public class Patient
    {
        public int? height { get; set; }
        public int? weight { get; set; }
    }

    class GetDevicesListDevices
    {
        public string name { get; set; }
        public string id { get; set; }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string serial_number { get; set; }
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string questions { get; set; }
    }

    class GetResultsIn
    {
        public string dateFrom { get; set; }
        public string dateTo { get; set; }
    }

    class SendDataInData
    {
        public string type { get; set; }
        public string content { get; set; }
        public string id { get; set; }

        /// <summary>
        /// Ignore drops filename from the serialized request when it is null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string filename { get; set; }
    }

    class SendDataOut
    {
        public int result { get; set; }
    }

    class GetResultsOut
    {
        public string result { get; set; }
    }

    class Logout
    {
        public int status { get; set; }
    }

    /// <summary>
    /// version is compared in NeedUpdate with the packed local number.
    /// </summary>
    class Update
    {
        public int version { get; set; }
        public Uri link { get; set; }
    }

    class RaltanixVersionResult
    {
        public int version { get; set; }
    }
}
