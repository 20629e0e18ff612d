/*
 * Modal About window that merges a theme and a language dictionary into its own resources, then
 * sets itself up and shows as a dialog owned by the main window. The constructor runs in a fixed
 * order: XAML, then resources, then display. It does not return until the dialog is closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RALNERIA.User_Code;

namespace RALNERIA.UserControls.About
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        private MainWindow win;

        public About(MainWindow windows)
        {
            InitializeComponent();
            win = windows;
            SetLanguage();
            OpenWindow();
        }

        private void SetLanguage()
        {
            ResourceDictionary rd = new ResourceDictionary();

			// The Aero theme is merged only on NT systems with major version 6. Other systems keep
			// the default theme.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				if (Environment.OSVersion.Version.Major == 6) //Windows Vista/7/8
				{
					ResourceDictionary rdTheme = Application.LoadComponent(new Uri(@"PresentationFramework.Aero;V3.0.0.0;31bf3856ad364e35;component\themes/aero.normalcolor.xaml", UriKind.Relative)) as ResourceDictionary;
					this.Resources.MergedDictionaries.Add(rdTheme);
				}                    
			}

			// Any code not listed here, null included, falls back to the English dictionary.
			switch (LanguageManager.GetLanguage())
            {
                case "en":
                    rd.Source = new Uri(@"..\Resources\inglese.xaml", UriKind.Relative);
                    break;

                case "fr":
                    rd.Source = new Uri(@"..\Resources\francese.xaml", UriKind.Relative);
                    break;

                case "it":
                    rd.Source = new Uri(@"..\Resources\italiano.xaml", UriKind.Relative);
                    break;

                case "de":
                    rd.Source = new Uri(@"..\Resources\tedesco.xaml", UriKind.Relative);
                    break;

                case "es":
                    rd.Source = new Uri(@"..\Resources\spagnolo.xaml", UriKind.Relative);
                    break;

                default:
                    rd.Source = new Uri(@"..\Resources\inglese.xaml", UriKind.Relative);
                    break;
            }

            // This is added after the theme, so if both define the same key the language
            // dictionary wins, because later merged dictionaries take precedence.
            this.Resources.MergedDictionaries.Add(rd);            
        }

        private void OpenWindow()
        {
            this.Title = "About";
            ShowActivated = true;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowState = System.Windows.WindowState.Normal;
            // Owner must be set before ShowDialog so the dialog stays above the main window and
            // blocks it.
            Owner = win;

            //This is the important part.
            IconRemover remover = new IconRemover(true, true, true, false, false);
            // Subscribed before ShowDialog because SourceInitialized is raised while the window is
            // being shown, and attaching later would miss it.
            SourceInitialized += remover.OnSourceInitialized;

            ShowDialog();
        }

    }
}
