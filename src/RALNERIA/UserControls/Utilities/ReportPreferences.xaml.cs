/*
 * Lets the user edit report settings: an image plus title, society, author and comment text. The
 * fields are loaded from the stored ReportSettings when the control is built and again on Cancel.
 * Browse replaces only the on-screen image. Save builds a new ReportSettings from the current
 * controls after a confirmation prompt. Each handler passes exceptions to Log.PendingError instead
 * of letting them propagate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using Microsoft.Win32;
using RALNERIA;
using RALNERIA.User_Code;

namespace RALNERIA.UserControls.Utilities
{
	/// <summary>
	/// Logica di interazione per ReportPreferences.xaml
	/// </summary>
	public partial class ReportPreferences : UserControl
	{
        public ReportPreferences()
		{
			this.InitializeComponent();

            FillFields();
        }

        protected void Browse(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = "File Immagine(*.jpg;*.png;*.bmp)|*.jpg;*.png;*.bmp";

                // Only a confirmed file choice is loaded; cancelling the dialog leaves the current
                // image unchanged.
                bool result = ofd.ShowDialog().Value;

                if (result == true)
                {
                    BitmapImage bm = new BitmapImage();
                    bm.BeginInit();
                    bm.UriSource = new Uri(ofd.FileName);
                    bm.EndInit();

                    // The picture goes through Utility.ScalesImage with 200 and 200 before
                    // display. The control is then sized to the resulting pixel width and height.
                    bm = Utility.ScalesImage(bm, 200, 200);

                    imReport.Source = bm;
                    imReport.Height = bm.PixelHeight;
                    imReport.Width = bm.PixelWidth;
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }

        }

        protected void Save(object sender, RoutedEventArgs e)
        {
            try
            {
                // The NonRipristinabile resource text is the prompt. Any answer but Yes leaves the
                // stored settings untouched.
                MessageBoxResult mr = MessageBox.Show(this.FindResource("NonRipristinabile").ToString(), "", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

                if (mr == MessageBoxResult.Yes)
                {
                    // Passes the Image control itself, not only its source, together with the
                    // current text box values.
                    ReportSettings rs = new ReportSettings() { Image = imReport, Title = tbTitoloReport.Text, Society = tbSocietaReport.Text, 
                                                            Author = tbAutoreReport.Text, Comments = tbCommentiReport.Text};

                    ReportSettings.Save(rs);
                    MessageBox.Show(this.FindResource("SalvataggioRiuscito").ToString(), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }                
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        protected void Cancel(object sender, RoutedEventArgs e)
        {
            // Discards unsaved edits by reloading whatever is stored.
            FillFields();
        }

        private void FillFields()
        {
            try
            {
                ReportSettings rs = ReportSettings.Retrive();

                // A null result means nothing is stored. In that case only the relative
                // placeholder image is set, and the text boxes and image size keep their current
                // values.
                if (rs == null)
                    imReport.Source = new BitmapImage(new Uri(@"..\..\Resources\immagini\no_photo.jpg", UriKind.Relative));
                else
                {
                    // Copies source, height and width from the stored Image onto the on-screen
                    // control instead of using that control directly.
                    imReport.Source = rs.Image.Source;
                    imReport.Height = rs.Image.Height;
                    imReport.Width = rs.Image.Width;
                    tbTitoloReport.Text = rs.Title;
                    tbSocietaReport.Text = rs.Society;
                    tbAutoreReport.Text = rs.Author;
                    tbCommentiReport.Text = rs.Comments;
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }
	}
}
