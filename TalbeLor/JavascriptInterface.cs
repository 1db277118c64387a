/*
 * Shows French message boxes for input errors reported as short strings. The class is marked
 * ComVisible so that its public members are exposed to COM callers.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace TalbeLor
{
    [ComVisible(true)]
    public class JavascriptInterface
    {
        private MainWindow mainWindow;

        public JavascriptInterface(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
        }

        /// <summary>
        /// "w" and "h" get dedicated messages asking for whole numbers for weight and height. Any
        /// other value, including empty, is appended to a generic missing-or-wrong-entry message.
        /// </summary>
        public void error(string msg)
        {
            if (msg != "h" && msg != "w")
            {
                MessageBox.Show("Vous n'avez pas rempli ou effectué une mauvaise saisie à la " + msg);
            }
            else if (msg == "w")
            {
                MessageBox.Show("Vous devez remplir le poids à l'aide d'un chiffre entier (exemple : 80)", "Erreur de saisie", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                MessageBox.Show("Vous devez remplir la taille à l'aide d'un chiffre entier (exemple : 150)", "Erreur de saisie", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }

    public class JsonHtmlResponse
    {
        public string error;
    }

}
