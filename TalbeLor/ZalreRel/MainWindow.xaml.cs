/*
 * Checks for and installs a newer build of the application. When the window loads, it posts the
 * entry assembly's packed version number to the configured updateUrl, parses the JSON reply into
 * an Update, and compares the two versions. If the returned version is higher, it starts an
 * asynchronous download to update.exe. The progress handler then shows size, averaged speed and
 * percentage, and the completion handler launches the file and closes the window. Otherwise, or if
 * the download fails, a message is shown and the window closes; a failed check can be retried.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Windows;
using System.Net;

using System.Text;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Diagnostics;

namespace ZalreRel
{
    public partial class MainWindow : Window
    {
        private int version;
        static readonly string updateUrl = ConfigurationManager.AppSettings["updateUrl"];
        const string tmpFile = "update.exe";

        public MainWindow()
        {
            InitializeComponent();
            var assemblyName = Assembly.GetEntryAssembly().GetName();
            version = assemblyName.Version.Major * 1000 + assemblyName.Version.Minor * 100 + assemblyName.Version.Build *10 + assemblyName.Version.Revision;
            this.Loaded += MainWindow_Loaded;
            // Set before the Loaded handler runs, so the request in DownloadUpdate can negotiate
            // TLS 1.0 through 1.2.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            DownloadUpdate();
        }

        private void DownloadUpdate()
        {
            try
            {
                WebClient client = new WebClient();
                client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                // Runs synchronously on the UI thread, so the window waits for the server reply;
                // any exception here or while parsing lands in the retry prompt.
                byte[] response = client.UploadData(updateUrl, "POST", Encoding.Default.GetBytes("version=" + version.ToString()));
                Update update = JsonConvert.DeserializeObject<Update>(Encoding.UTF8.GetString(response));
                if (update.version > version)
                {
                    client.DownloadFileAsync(update.link, tmpFile);
                    client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(FileClient_DownloadProgressChanged);
                    client.DownloadFileCompleted += new AsyncCompletedEventHandler(Request_DownloadFileCompleted);
                }
                else
                {
                    MessageBox.Show("Vous utilisez déjà la dernière version du logiciel", "Version à jour", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.Close();
                }
            }
            catch (Exception)
            {
                if (MessageBox.Show("Impossible de se connecter, merci de vérifier votre connexion internet.\n\nVoulez-vous ré-essayer ?", "Erreur de connexion", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                {
                    // Each Yes re-runs the whole check recursively.
                    DownloadUpdate();
                }
                else
                {
                    this.Close();
                }
            }
        }

        void Request_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                MessageBox.Show("Le téléchargement de la mise à jour a échoué, merci de vérifier votre connexion internet.", "Erreur de connexion", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
                return;
            }
            Console.WriteLine("Fini");
            // The relative name resolves against the current working directory, where
            // DownloadFileAsync saved the file.
            Process.Start(tmpFile);
            this.Close();
        }

        private int speed;
        private double speedCumulated = 0;
        private int speedPointsCumulated = 0;
        private int lastUpdateDownloadedSize;
        private DateTime lastUpdateTime;

        void FileClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            var now = DateTime.Now;
            TimeSpan elapsed = now - this.lastUpdateTime;
            var sec = elapsed.TotalSeconds;

            // Skips events with no measurable elapsed time, which would divide by zero below.
            if (sec > 0)
            {
                int receivedSinceLastUpdate = (Convert.ToInt32(e.BytesReceived) - this.lastUpdateDownloadedSize);

                this.speed = (int)Math.Floor(receivedSinceLastUpdate / sec);
                this.lastUpdateDownloadedSize = Convert.ToInt32(e.BytesReceived);
                this.lastUpdateTime = now;

                Taille.Text = String.Format("{0:0.0} Mo / {1:0.0} Mo", e.BytesReceived / 1024000d, e.TotalBytesToReceive / 1024000d);
                speedCumulated += speed / 1024000d;
                speedPointsCumulated++;
                // Keeps a running mean of up to 100 samples, then restarts from the current one.
                // Example: 512000 bytes in 0.5 s gives 1024000 B/s, shown as 1.00 Mo/s.
                if (speedPointsCumulated > 100)
                {
                    speedPointsCumulated = 1;
                    speedCumulated = speed / 1024000d;
                }
                this.Speed.Text = String.Format("{0:0.00} Mo/s", (speedCumulated / speedPointsCumulated));
                this.ProgressBar1.Value = e.ProgressPercentage;
            }
        }
    }
}
