/*
 * Keeps an ObservableCollection of FileCO2.CampaignInfo bound to lbCampaigns. Selecting a campaign
 * copies its operator, place, comment, confinement flag and image into the editor. Edits to the
 * fields are written straight back into that selected object. Campaigns come from the report open
 * in the main window and from .CO2 files the user picks. Preview, print and export all pass the
 * campaigns and the labels translated through FindResource to PDF.Generate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RALNERIA.User_Code;

namespace RALNERIA.UserControls.File
{
    /// <summary>
    /// Modifica del rapporto: campagne da stampare, con operatore, luogo, commenti, indice di
    /// confinamento e immagine; anteprima, stampa ed esportazione in PDF
    /// </summary>
    public partial class EditReport : UserControl
    {
        /// <summary>
        /// This is the grid passed in by the caller, handed on unchanged to every PDF.Generate
        /// call.
        /// </summary>
        private Grid container;
        private ObservableCollection<FileCO2.CampaignInfo> campaigns = new ObservableCollection<FileCO2.CampaignInfo>();
        /// <summary>
        /// This flag is true only while Campaigns_SelectionChanged fills the fields. The change
        /// events those assignments raise would otherwise store half-loaded values: writing
        /// tbOperator would copy the new operator together with the previous campaign's place into
        /// the new campaign.
        /// </summary>
        private bool filling;

        public EditReport(Grid container)
        {
            InitializeComponent();
            this.container = container;
            // The source is bound before AddCampaign runs, so the open report's campaign appears
            // at once and can be selected.
            lbCampaigns.ItemsSource = campaigns;

            // La campagna aperta entra nel rapporto
            string activeReportPath = ((MainWindow)Application.Current.MainWindow).activeReportPath;
            // A null or empty path means no report is open, and the list then starts empty.
            if (!string.IsNullOrEmpty(activeReportPath))
                AddCampaign(activeReportPath);
        }

        private void EditReport_Loaded(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).MenuPrint.IsEnabled = true;
        }

        private void AddCampaign(string path)
        {
            campaigns.Add(FileCO2.GetCampaignInfo(path));
            // Selecting the new entry fires SelectionChanged, which loads its fields into the
            // editor.
            lbCampaigns.SelectedIndex = campaigns.Count - 1;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Campaign File (*.CO2)|*.CO2";
                // The saved folder is used only if it still exists; otherwise the dialog opens in
                // its default place.
                if (System.IO.Directory.Exists(Xml.GetSavePath()))
                    openFileDialog.InitialDirectory = Xml.GetSavePath();
                // ShowDialog returns a bool?, and Value is true only when the user confirms a
                // file.
                if (openFileDialog.ShowDialog().Value)
                {
                    // Every check result except WrongFile is accepted.
                    if (FileCO2.CheckFile(openFileDialog.FileName) != FileCO2.ChekResult.WrongFile)
                        AddCampaign(openFileDialog.FileName);
                    else
                        MessageBox.Show(FindResource("FileNonCompatibile").ToString());
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Removing the selected entry leaves nothing selected. SelectionChanged then disables
            // spCampaign.
            if (lbCampaigns.SelectedItem != null)
                campaigns.Remove((FileCO2.CampaignInfo)lbCampaigns.SelectedItem);
        }

        private void Campaigns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FileCO2.CampaignInfo campaign = lbCampaigns.SelectedItem as FileCO2.CampaignInfo;
            // Without a selection the whole editing panel is disabled, so no field can be edited
            // with no campaign to receive the change.
            spCampaign.IsEnabled = campaign != null;
            if (campaign == null)
                return;
            filling = true;
            tbOperator.Text = campaign.Operator;
            tbPlace.Text = campaign.Place;
            tbComment.Text = campaign.Comment;
            cbConfinementIndex.IsChecked = campaign.ConfinementIndex;
            imCampaign.Source = campaign.Image;
            filling = false;
        }

        private void Campaign_Changed(object sender, RoutedEventArgs e)
        {
            FileCO2.CampaignInfo campaign = lbCampaigns.SelectedItem as FileCO2.CampaignInfo;
            if (campaign == null || filling)
                return;
            campaign.Operator = tbOperator.Text;
            campaign.Place = tbPlace.Text;
            campaign.Comment = tbComment.Text;
            // IsChecked is a bool?, and an indeterminate null is stored as false.
            campaign.ConfinementIndex = cbConfinementIndex.IsChecked == true;
        }

        private void Image_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = "Image (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp";
                if (ofd.ShowDialog().Value)
                {
                    BitmapImage bm = new BitmapImage();
                    bm.BeginInit();
                    bm.UriSource = new Uri(ofd.FileName);
                    bm.EndInit();
                    ((FileCO2.CampaignInfo)lbCampaigns.SelectedItem).Image = imCampaign.Source = Utility.ScalesImage(bm, 200, 200);
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Testi del PDF nella lingua scelta nella finestra principale
        /// </summary>
        private Dictionary<string, string> Translations()
        {
            Dictionary<string, string> translations = new Dictionary<string, string>();
            // The labels are looked up again on every call, so the PDF follows the language
            // currently loaded. Each key must exist as a resource, because FindResource throws for
            // a missing one.
            foreach (string key in new[] { "Operatore", "Luogo", "CampagnaMisurazione", "DataInizio", "DataFine", "Statistiche", "HR", "Media", "DecretoIndice", "DettagliCalcolo", "Risultato", "Commenti" })
                translations.Add(key, FindResource(key).ToString());
            return translations;
        }

        private void Generate(bool print)
        {
            // With no campaigns nothing is generated. One campaign uses the single-campaign
            // overload. Two or more are passed as a copied List, so later edits to the collection
            // do not change what was passed.
            if (campaigns.Count == 1)
                PDF.Generate(container, campaigns[0], Translations(), new Window(), print);
            else if (campaigns.Count > 1)
                PDF.Generate(container, new List<FileCO2.CampaignInfo>(campaigns), Translations(), new Window(), print);
        }

        private void PrintPreview_Click(object sender, RoutedEventArgs e)
        {
            Generate(false);
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            Generate(true);
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty report is never exported, so no save dialog appears.
                if (campaigns.Count == 0)
                    return;
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "PDF (*.pdf)|*.pdf";
                if (System.IO.Directory.Exists(Xml.GetExportationPath()))
                    saveFileDialog.InitialDirectory = Xml.GetExportationPath();
                if (saveFileDialog.ShowDialog().Value)
                {
                    // The chosen folder is remembered by cutting the file name out of the full
                    // path: for example, D:\out\a.pdf with SafeFileName a.pdf stores D:\out\.
                    Xml.SetExportationPath(saveFileDialog.FileName.Replace(saveFileDialog.SafeFileName, ""));
                    // This overload writes straight to the chosen file; unlike Generate, it
                    // creates no window and takes no print flag.
                    PDF.Generate(container, saveFileDialog.FileName, new List<FileCO2.CampaignInfo>(campaigns), Translations());
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }
    }
}
