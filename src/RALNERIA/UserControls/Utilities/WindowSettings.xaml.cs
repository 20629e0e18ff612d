/*
 * Builds and shows a modal dialog that hosts the report and visualization preference panels. The
 * constructor does all the work in order: it fills the two tabs with scrollable panels, hooks a
 * handler that keeps the window centred, merges the theme and language resources, and finally
 * opens the window, so creating the object is what displays it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RALNERIA.User_Code;

namespace RALNERIA.UserControls.Utilities
{
	/// <summary>
	/// Logica di interazione per WindowsSettings.xaml.
    /// Window dialog per impostare le preferenze delle stampe
	/// </summary>
	public partial class WindowSettings : Window
    {
        #region COSTRUTTORE

        /// <summary>
        /// Returns only after the user closes the dialog, because ShowDialog is called from inside
        /// the constructor.
        /// </summary>
        public WindowSettings()
		{
			this.InitializeComponent();
            this.FillTabs();
            this.SizeChanged += new SizeChangedEventHandler(this.WindowSettings_SizeChanged);
            this.SetLanguage();
            // Must stay the last step: ShowDialog blocks, so any setup placed after it would run
            // only once the window has closed.
            this.OpenWindows();
        }

        #endregion
        #region METODI PRIVATI

        private void SetLanguage()
        {    //Modifica il window chrome
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // The Aero theme is merged only when the Windows major version is 6; other
                // versions keep the default look.
                if (Environment.OSVersion.Version.Major == 6)
                {
                    Uri uri = new Uri("PresentationFramework.Aero;V3.0.0.0;31bf3856ad364e35;component\\themes/aero.normalcolor.xaml", UriKind.Relative);
                    this.Resources.MergedDictionaries.Add(Application.LoadComponent(uri) as ResourceDictionary);
                }
            }

                ResourceDictionary dictionary = new ResourceDictionary();
               // Any code not listed, including null, falls to the default branch and loads
               // English.
               switch(LanguageManager.GetLanguage())
                {
                    case "en": dictionary.Source = new Uri("..\\Resources\\inglese.xaml", UriKind.Relative); break;
                    case "fr": dictionary.Source = new Uri("..\\Resources\\francese.xaml", UriKind.Relative); break;
                    case "it": dictionary.Source = new Uri("..\\Resources\\italiano.xaml", UriKind.Relative); break;
                    case "de": dictionary.Source = new Uri("..\\Resources\\tedesco.xaml", UriKind.Relative); break;
                    case "es": dictionary.Source = new Uri("..\\Resources\\spagnolo.xaml", UriKind.Relative); break;
                    default: dictionary.Source = new Uri("..\\Resources\\inglese.xaml", UriKind.Relative); break;
               }

                // Added after the Aero dictionary, so its keys take precedence over the theme's if
                // both define the same key.
                this.Resources.MergedDictionaries.Add(dictionary);
        }

        private void OpenWindows()
        {
            // Attached before ShowDialog so the handler is already in place when the window's
            // native source is created.
            this.SourceInitialized += new EventHandler(new IconRemover(true, true, true, false, false).OnSourceInitialized);
            this.Owner = Application.Current.MainWindow;
            this.ShowDialog();
        }

        private void WindowSettings_SizeChanged(object sender, SizeChangedEventArgs e)
        {    //La finestra viene posizionata al centro
            // Uses the primary screen and reruns on every resize; for example, with a width of
            // 1920 and ActualWidth 600, Left becomes 660.
            this.Left = (SystemParameters.PrimaryScreenWidth - this.ActualWidth) / 2.0;
            this.Top = (SystemParameters.PrimaryScreenHeight - this.ActualHeight) / 2.0;
        }

        /// <summary>
        /// Riempie la colonna per impostare le preferenze per la stampa
        /// </summary>
        private void FillTabs()
        {
            // An exception is only logged, and the dialog still opens with whatever content was
            // set before the failure.
            try
            {
                //Aggiunge la colonna per la stampa delle preferenze nella stampa 
                ScrollViewer colorsReport = new ScrollViewer();
                colorsReport.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                colorsReport.Content = new ReportPreferences();
                this.ReportPreferences.Content = colorsReport;

                //Aggiunge la colonna per la visualizzazione nella stampa 
                ScrollViewer colorsVisualization = new ScrollViewer();
                colorsVisualization.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                colorsVisualization.Content = new VisualizationPreferences();
                this.VisualizationPreferences.Content = colorsVisualization;                
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        #endregion
    }
}
