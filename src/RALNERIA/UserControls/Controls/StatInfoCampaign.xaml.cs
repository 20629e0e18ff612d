using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RALNERIA.User_Code;



namespace RALNERIA.UserControls.Controls
{
    /// <summary>
    /// Interaction logic for StatInfoCampaign.xaml
    /// </summary>
    public partial class StatInfoCampaign : UserControl
    {
        #region Private Field
        FileCO2.CampaignInfo campaign = null;
        String rptPath = "";     
        #endregion

        #region Costruttori
        /// <summary>
        /// Costruttore del controllo StatInfoCampaign
        /// </summary>
        /// <param name="measurements">Lista delle misurazioni</param>
        /// <param name="rptPath">Percorso del file rpt</param>
        public StatInfoCampaign(List<Measurement> measurements, String rptPath)
        {
            InitializeComponent();

            // Only the first measurement's unit labels the temperature column; an empty list
            // leaves the header without a unit.
            if (measurements.Count > 0)                             // Unità di misura
                Unit.Text = " (°" + measurements[0].Unit + ")";

            // ChargeCampaignData reads this field, so it has to be set before the calls below.
            campaign = FileCO2.GetCampaignInfo(rptPath);
            this.rptPath = rptPath;

            ChargeCO2(measurements);
            ChargeTemperature(measurements);
            ChargeHumidity(measurements);
            ChargeCampaignData(measurements);
        }
        #endregion

        // Statistiche

        /// <summary>
        /// Metodo per il calcolo delle statistiche della CO2
        /// </summary>
        /// <param name="measurements">Lista delle misurazioni</param>
        private void ChargeCO2(List<Measurement> measurements)
        {
            // min and max start at 0 only as placeholders. The first measurement (i == 0)
            // overwrites both, so all-negative data still gives the true extremes. An empty list
            // leaves the statistics empty.
            if (measurements.Count == 0) return;
            double min = 0;
            double max = 0;
            double media = 0;

            for (int i = 0; i < measurements.Count; i++)
            {
                media += measurements[i].CO2;

                if (i != 0)
                {
                    if (min > measurements[i].CO2)
                        min = measurements[i].CO2;
                    if (max < measurements[i].CO2)
                        max = measurements[i].CO2;
                }
                else
                {
                    min = max = measurements[i].CO2;
                }
            }

            tbMaxCO2.Text = max.ToString();
            tbMinCO2.Text = min.ToString();
            // Example: CO2 values 400, 650 and 520 give Max "650" and Min "400". The average is
            // 1570 / 3 = 523.33, shown as "523" by F0. Max and min use the default format, so they
            // keep any decimals.
            tbMediaCO2.Text = (media / measurements.Count).ToString("F0");
        }
        /// <summary>
        /// Metodo per il calcolo delle statistiche della temperatura
        /// </summary>
        /// <param name="measurements">Lista delle misurazioni</param>
        private void ChargeTemperature(List<Measurement> measurements)
        {
            if (measurements.Count == 0) return;
            double min = 0;
            double max = 0;
            double media = 0;

            for (int i = 0; i < measurements.Count; i++)
            {
                media += measurements[i].Temperature;

                if (i != 0)
                {
                    if (min > measurements[i].Temperature)
                        min = measurements[i].Temperature;
                    if (max < measurements[i].Temperature)
                        max = measurements[i].Temperature;
                }
                else
                {
                    min = max = measurements[i].Temperature;
                }
            }

            tbMaxT.Text = max.ToString();
            tbMinT.Text = min.ToString();
            // The temperature and humidity averages keep one decimal. For example, 21.4, 22.0 and
            // 22.9 average 22.1.
            tbMediaT.Text = (media / measurements.Count).ToString("F1");
        }
        /// <summary>
        /// Metodo per il calcolo delle statistiche dell' UR%
        /// </summary>
        /// <param name="misurazioni">Lista delle misurazioni</param>
        private void ChargeHumidity(List<Measurement> misurazioni)
        {
            if (misurazioni.Count == 0) return;
            double min = 0;
            double max = 0;
            double media = 0;

            for (int i = 0; i < misurazioni.Count; i++)
            {
                media += misurazioni[i].Humidity;

                if (i != 0)
                {
                    if (min > misurazioni[i].Humidity)
                        min = misurazioni[i].Humidity;
                    if (max < misurazioni[i].Humidity)
                        max = misurazioni[i].Humidity;
                }
                else
                {
                    min = max = misurazioni[i].Humidity;
                }
            }

            tbMaxH.Text = max.ToString();
            tbMinH.Text = min.ToString();
            tbMediaH.Text = (media / misurazioni.Count).ToString("F1");
        }

        /// <summary>
        /// Visualizza i dati di inizio e fine campagna
        /// </summary>
        /// <param name="measurements">Lista delle misurazioni</param>
        private void ChargeCampaignData(List<Measurement> measurements)
        {
            // Saved campaign data take precedence. Without it, start and end come from the first
            // and last list entries, so they are right only if the list is in time order.
            if (campaign != null)
            {
                // Assigning the name raises tbCampaignName_TextChanged, so a stored name loses its
                // disallowed characters as soon as it is shown, and is saved that way.
                tbCampaignName.Text = campaign.CampaignName;
                tbOperator.Text = campaign.Operator;
                tbPlace.Text = campaign.Place;
                tbComments.Text = campaign.Comment;
                // In a custom pattern, '/' and ':' are replaced by the current culture's
                // separators, so the shown text can vary with the culture.
                tbStartDate.Text = campaign.StartDate.ToString("yyyy/MM/dd HH:mm:ss");
                tbEndDate.Text = campaign.StopDate.ToString("yyyy/MM/dd HH:mm:ss");
            }
            else if (measurements != null && measurements.Count > 0)
            {
                tbStartDate.Text = measurements[0].Date.ToString("yyyy/MM/dd HH:mm:ss");
                tbEndDate.Text = measurements[measurements.Count - 1].Date.ToString("yyyy/MM/dd HH:mm:ss");
            }
        }

        // Bottoni

        /// <summary>
        /// Salva tutti i dati della campagna
        /// </summary>
        /// <param name="sender">Oggetto sorgente</param>
        /// <param name="e">Evento di tipo RoutedEventArgs</param>
        private void SaveActiveCampaign(object sender, RoutedEventArgs e)
        {
            try
            {
                // Aggiorno le informazioni della campagna con quelle della textbox
                campaign.CampaignName = tbCampaignName.Text;
                campaign.Operator = tbOperator.Text;
                campaign.Place = tbPlace.Text;
                campaign.Comment = tbComments.Text;

                FileCO2.CreateFooter(rptPath, campaign);

                // FindResource throws if "SalvataggioRiuscito" is not in a reachable resource
                // dictionary. That exception reaches the catch after the footer has already been
                // written.
                MessageBox.Show(this.FindResource("SalvataggioRiuscito").ToString());
            }
            catch (Exception ex)
            {
                // A failure is only passed to Log.PendingError; no message is shown to the user.
                Log.PendingError(ex);
            }
        }

        // Validazione input TextBox
        private void tbCampaignName_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Effettuo un controllo per accettare solo i numeri, numpad o testuali
            Boolean tastoOK = true;

            // Le frecce direzionali sono sempre ammesse
            if (e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Left && e.Key != Key.Right)
            {
                if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift)
                {
                    // Con shift premuto: lettere, parentesi, underscore, cancel, back, delete e Oem1
                    if (e.Key < Key.A || e.Key > Key.Z)
                    {
                        if (e.Key != Key.D8 && e.Key != Key.D9 && e.Key != Key.OemMinus &&
                            e.Key != Key.Back && e.Key != Key.Delete && e.Key != Key.Cancel)
                        {
                            if (e.Key != Key.Oem1)
                                e.Handled = true;
                        }
                    }
                }
                else if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
                {
                    // Senza modificatori: numeri, numpad, lettere, meno e alcuni tasti Oem
                    if (e.Key != Key.Back && e.Key != Key.Cancel && e.Key != Key.Delete)
                    {
                        if (e.Key < Key.D0 || e.Key > Key.D9)
                        {
                            if (e.Key < Key.NumPad0 || e.Key > Key.NumPad9)
                            {
                                if (e.Key < Key.A || e.Key > Key.Z)
                                {
                                    if (e.Key != Key.OemMinus && e.Key != Key.Subtract)
                                    {
                                        if (e.Key != Key.Oem1 && e.Key != Key.Oem2 && e.Key != Key.Oem3 &&
                                            e.Key != Key.Oem6 && e.Key != Key.Oem7)
                                            e.Handled = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Verifico se il tasto premuto è un lettera
            if ((e.Key >= Key.A && e.Key <= Key.Z) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) ||
                                        (e.Key >= Key.D0 && e.Key <= Key.D9) ||
                                        e.Key == Key.OemMinus || e.Key == Key.Subtract ||

                                        // frecce destra, sinistra, cancel, back, delete
                                        e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right ||
                                        e.Key == Key.Cancel || e.Key == Key.Back ||
                                        e.Key == Key.Delete || e.Key == Key.Oem1 || e.Key == Key.Oem2 || e.Key == Key.Oem3 ||
                                        e.Key == Key.Oem6 || e.Key == Key.Oem7)
            {   // Tasto riconosciuto
                tastoOK = false;
            }

            // Se il tasto premuto non è stato valido
            if (tastoOK == true)
            {
                if (e.Key != Key.Oem7 && e.Key != Key.OemPlus && e.Key != Key.Oem1 && e.Key != Key.Oem7)
                    e.Handled = true;
            }
        }

        /// <summary>
        /// Evento aggiunto per bloccare l'incolla da tastiera
        /// </summary>
        /// <param name="sender">Oggetto sorgente</param>
        /// <param name="e">Evento di tipo ExecutedRoutedEventArgs</param>
        private void tbCampaignName_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Marking Paste handled in the preview stage stops the TextBox from running the
            // command, whatever its source.
            if (e.Command == ApplicationCommands.Paste)
                e.Handled = true;
        }

        /// <summary>
        /// Evento aggiunto per bloccare l'incolla con il tasto destro del mouse
        /// </summary>
        /// <param name="sender">Oggetto sorgente</param>
        /// <param name="e">Evento di tipo TextChangedEventArgs</param>
        private void tbCampaignName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Salvo il valore del caret index
            int caretIndex = tbCampaignName.CaretIndex;

            // Al valore del caret index, se ci saranno caratteri non consentiti, verrà sottratta la loro cardinalità
            int textBefore = tbCampaignName.Text.Length;

            // Prendo il testo visualizzato valido
            tbCampaignName.Text = tbCampaignName.Text.Replace("{", "");
            // Every assignment that changes Text raises TextChanged again and re-enters this
            // handler before the next line runs. The nested pass strips whatever is left, and an
            // assignment that leaves Text unchanged raises no event, so the recursion ends. The
            // order of removals does not matter, since each one deletes every copy of a single
            // character.
            tbCampaignName.Text = tbCampaignName.Text.Replace("}", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("@", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("!", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("\"", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("£", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("%", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("&", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("/", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("=", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("?", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("^", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("°", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("ç", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("§", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace(" ", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("<", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace(">", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("\\", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace(":", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace(";", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace(".", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace(",", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("+", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("*", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("$", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("|", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("'", "");

            // Al valore del caret index vecchio (nella variabile caretIndex), verrà sottratto il numero di caratteri non ammessi
            // Determinato mediante la differenza tra le lunghezze delle stringhe prima e dopo la rimozione
            try
            {
                // Example: typing "@" into "abc" at index 2 gives "ab@c", with caret 3 and length
                // 4. After stripping, the length is 3, so the caret goes to 3 - (4 - 3) = 2, where
                // the "@" was.
                tbCampaignName.CaretIndex = caretIndex - (textBefore - tbCampaignName.Text.Length);
            }
            catch
            {   // Se il valore è stato superato imposta il caretIndex a fine stringa
                tbCampaignName.CaretIndex = tbCampaignName.Text.Length;
            }
        }
    }
}
