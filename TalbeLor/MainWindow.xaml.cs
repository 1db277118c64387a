using System;
using System.Configuration;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Navigation;
using Newtonsoft.Json;

namespace TalbeLor
{
    public partial class MainWindow : Window
    {
        private const string ConnectionError = "Impossible de communiquer avec le serveur. Vérifiez votre connexion internet";

        private IDS ids = new IDS(ConfigurationManager.AppSettings["baseUrl"]);
        private string devicesList;

        public MainWindow()
        {
            InitializeComponent();
            Browser.ObjectForScripting = new JavascriptInterface(this);
        }

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (ids.NeedUpdate())
            {
                new ZalreRel.MainWindow().Show();
                this.Close();
            }
        }

        private void Connexion_Click(object sender, RoutedEventArgs e)
        {
            string username = Username.Text;
            string password = Password.Password;

            int status = ids.OTPRequestSelect(username, password);
            if (status != 0)
            {
                ShowError(status == -9 ? ConnectionError : ids.requestSelectInfo.denial_reason);
                return;
            }

            AskSecretHandleOut handle = ids.OTPAskSecretHandle("TalbeLor");
            if (handle == null || handle.status != 0)
            {
                ShowError(handle == null ? ConnectionError : handle.error);
                return;
            }
            if (ids.OTPGetUserSecret(handle.secret) != 0 || !ids.ExecuteFastLogin(username, password, ids.secretInfo.versioned_secret))
            {
                ShowError(ConnectionError);
                return;
            }

            GetDevicesListOut devices;
            try
            {
                devices = ids.GetDevicesList();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
                return;
            }
            if (devices.error != 0)
            {
                ShowError("La connexion a été refusée par le serveur");
                return;
            }

            devicesList = JsonConvert.SerializeObject(devices);
            VersionText.Text = "Version " + ids.GetRaltanixVersion();
            LoginPanel.Visibility = Visibility.Collapsed;
            ConnectedPanel.Visibility = Visibility.Visible;
            Browser.NavigateToStream(Application.GetResourceStream(new Uri("form.html", UriKind.Relative)).Stream);
        }

        void Browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            Browser.InvokeScript("init", devicesList);
        }

        private void Envoyer_Click(object sender, RoutedEventArgs e)
        {
            string json = (string)Browser.InvokeScript("getData");
            // The page has already told the user what is wrong.
            if (JsonConvert.DeserializeObject<JsonHtmlResponse>(json).error != null)
                return;

            UploadProgress.Value = 0;
            try
            {
                ids.SendData(JsonConvert.DeserializeObject<SendDataIn>(json), this);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        public void Client_UploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            UploadProgress.Value = e.ProgressPercentage;
        }

        public void Client_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            if (e.Error != null)
                ShowError(e.Error.Message);
            else if (JsonConvert.DeserializeObject<SendDataOut>(Encoding.UTF8.GetString(e.Result)).result != 0)
                ShowError("Le serveur n'a pas accepté vos données");
            else
                MessageBox.Show("Vos données ont bien été envoyées", "Envoi terminé", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Resultats_Click(object sender, RoutedEventArgs e)
        {
            if (DateFrom.SelectedDate == null || DateTo.SelectedDate == null)
            {
                MessageBox.Show("Vous devez choisir une date de début et une date de fin", "Erreur de saisie", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            GetResultsIn dates = new GetResultsIn();
            dates.dateFrom = DateFrom.SelectedDate.Value.ToString("yyyy-MM-dd");
            dates.dateTo = DateTo.SelectedDate.Value.ToString("yyyy-MM-dd");
            string result = ids.GetResults(dates);
            if (result == null)
                ShowError(ConnectionError);
            else
                MessageBox.Show(JsonConvert.DeserializeObject<GetResultsOut>(result).result, "Résultats", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Deconnexion_Click(object sender, RoutedEventArgs e)
        {
            ids.Logout();
            this.Close();
        }

        private void ShowError(string message)
        {
            MessageBox.Show(message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
