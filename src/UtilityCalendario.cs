using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.IO;


using System.Windows.Threading;

public static class Utility
{
    /// <summary>
    /// Riproporziona le immagini
    /// </summary>
    /// <param name="image">Immagine sorgente</param>
    /// <param name="width">Larghezza da mantenere</param>
    /// <param name="height">Altezza da mantenere</param>
    /// <returns>Restituisce un oggetto di tipo BitmapImage</returns>
    public static BitmapImage ScalesImage(BitmapImage image, int width = 200, int height = 200)
    {
        try
        {
            // Definizione della behind image
            int newBehindWidth = width;
            int newBehindHeight = height;

            // Se la larghezza o l'altezza sono minori di quella della larghezza e altezza prestabilite
            // allora non ridimensiono l'immagine
            if (image.PixelWidth <= newBehindWidth && image.PixelHeight <= newBehindHeight)
            {
                // The box takes the image's own ratio here, so the rescale below returns its
                // original size up to rounding.
                newBehindWidth = image.PixelWidth;
                newBehindHeight = image.PixelHeight;
            }

            // Ottengo il rapporto tra le dimensioni prestabilite, ho mantenuto la maggiore
            // per avere un'immagine più d'effetto            
            float dimensionBehind = (float)newBehindWidth / (float)newBehindHeight;

            // Ottengo il rapporto tra le dimensioni dell'immagine in uso
            int imageWidth = image.PixelWidth;
            int imageHeight = image.PixelHeight;

            // Example with the default 200 × 200: an 800 × 400 image (ratio 2 > 1) gets height 200
            // / 2 = 100. A 300 × 600 image (ratio 0.5) gets width 200 × 0.5 = 100. Convert.ToInt16
            // rounds to nearest, ties to even.
            float dimensionImage = (float)imageWidth / (float)imageHeight;

            // Riproporziono l'immagine in base all'immagine behind            
            if (dimensionImage > dimensionBehind)
                newBehindHeight = System.Convert.ToInt16(newBehindWidth / dimensionImage);
            else
                newBehindWidth = System.Convert.ToInt16(newBehindHeight * dimensionImage);

            // Ripropozione delle immagini
            image.DecodePixelWidth = newBehindWidth;
            image.DecodePixelHeight = newBehindHeight;

            BitmapImage ImageRidotteOutput = null;

            // The source must have been loaded from a file URI. Reading the bytes into memory
            // keeps no file handle open.
            byte[] byteBlob = File.ReadAllBytes(image.UriSource.LocalPath);
            MemoryStream stream = new MemoryStream(byteBlob);

            ImageRidotteOutput = new System.Windows.Media.Imaging.BitmapImage();
            ImageRidotteOutput.BeginInit();
            // With BitmapCacheOption.None the bitmap may still read from its StreamSource after
            // EndInit, so the MemoryStream is left open.
            ImageRidotteOutput.CacheOption = BitmapCacheOption.None;
            ImageRidotteOutput.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            ImageRidotteOutput.DecodePixelWidth = newBehindWidth;
            ImageRidotteOutput.DecodePixelHeight = newBehindHeight;
            ImageRidotteOutput.StreamSource = stream;
            ImageRidotteOutput.Rotation = Rotation.Rotate0;
            ImageRidotteOutput.EndInit();

            return ImageRidotteOutput;
        }
        catch (Exception ex)
        {
            // Only the inner message is kept; the original exception type and stack trace are not
            // passed on.
            throw new Exception("Utility - RiproporzionaImmagine >> errore generico: " + ex.Message);
        }
    }

    /// <summary>
    /// Formatta l'ora
    /// </summary>
    /// <param name="h">Ore</param>
    /// <param name="m">Minuti</param>
    /// <returns>Stringa delle ore formattata</returns>
    public static String FormatHour(int h, int m)
    {
        // Only values below 10 get a leading zero: (9, 5) gives "09:05 h".
        return (h < 10 ? "0" + h : h.ToString()) + ":" + (m < 10 ? "0" + m : m.ToString()) + " h";
    }
    /// <summary>
    /// Formatta l'ora
    /// </summary>
    /// <param name="h">Ore</param>
    /// <param name="m">Minuti</param>
    /// <returns>Stringa delle ore formattata</returns>
    public static String FormatHour(double h, double m)
    {
        return (h < 10 ? "0" + h : h.ToString()) + ":" + (m < 10 ? "0" + m : m.ToString()) + " h";
    }
    /// <summary>
    /// Metodo per mettere lo zero davanti a tutti i numeri minori di 10
    /// </summary>
    /// <param name="n">Numero da aggiornare</param>
    /// <returns>Stringa formattata</returns>
    public static String AddZero(int n)
    {
        if (n < 10)
        {
            return "0" + n;
        }

        return n.ToString();
    }
    /// <summary>
    /// Metodo per mettere lo zero davanti a tutti i numeri minori di 10
    /// </summary>
    /// <param name="n">Numero da aggiornare</param>
    /// <returns>Stringa formattata</returns>
    public static String AddZero(double n)
    {
        if (n < 10)
        {
            return "0" + n;
        }

        return n.ToString();
    }

    /// <summary>
    /// Metodo per ottenere un oggetto di tipo DateTime da una stringa contenente la misurazione fornita dal dataset
    /// </summary>
    /// <param name="meas">Misurazione in formato stringa</param>
    /// <returns>Oggetto di tipo DateTime</returns>
    public static DateTime RetriveDate(String meas)
    {
        // The layout is fixed: five leading characters, then year (4 digits), month, day, hour,
        // minute and second (2 digits each), starting at positions 5, 10, 13, 16, 19 and 22. The
        // single characters between them are never checked. A shorter string or an impossible date
        // throws ArgumentOutOfRangeException, and non-digits throw FormatException.
        int year = Convert.ToInt32(meas.Substring(5, 4));
        int month = Convert.ToInt32(meas.Substring(10, 2));
        int day = Convert.ToInt32(meas.Substring(13, 2));

        int hour = Convert.ToInt32(meas.Substring(16, 2));
        int min = Convert.ToInt32(meas.Substring(19, 2));
        int ss = Convert.ToInt32(meas.Substring(22, 2));

        return new DateTime(year, month, day, hour, min, ss);
    }
    /// <summary>
    /// Metodo per formattare il nome del file negli export
    /// </summary>
    /// <param name="testo">Stringa da formattare</param>
    /// <returns>Stringa formattata per esportare correttamente un excel</returns>
    public static String FormatFileName(String testo)
    {
        StringBuilder stringBuilder = new StringBuilder(testo);

        // Example: "Prova 1/2: sì" becomes "Prova_1-2-_si". A null argument gives an empty builder
        // and returns "".
        stringBuilder = stringBuilder.Replace(' ', '_');
        stringBuilder = stringBuilder.Replace('%', '_');
        stringBuilder = stringBuilder.Replace('&', '_');
        stringBuilder = stringBuilder.Replace('+', '_');
        stringBuilder = stringBuilder.Replace('\\', '_');
        stringBuilder = stringBuilder.Replace('/', '-');
        stringBuilder = stringBuilder.Replace(':', '-');
        stringBuilder = stringBuilder.Replace('?', '_');
        stringBuilder = stringBuilder.Replace('"', '_');
        stringBuilder = stringBuilder.Replace(char.ConvertFromUtf32(39)[0].ToString(), "_");

        stringBuilder = stringBuilder.Replace('è', 'e');
        stringBuilder = stringBuilder.Replace('é', 'e');
        stringBuilder = stringBuilder.Replace('ò', 'o');
        stringBuilder = stringBuilder.Replace('à', 'a');
        stringBuilder = stringBuilder.Replace('ì', 'i');
        stringBuilder = stringBuilder.Replace('ù', 'u');
        stringBuilder = stringBuilder.Replace('ç', 'c');
        stringBuilder = stringBuilder.Replace("\u00F6", "o");
        stringBuilder = stringBuilder.Replace("\u00E4", "a");
        stringBuilder = stringBuilder.Replace("\u00FC", "u");

        return stringBuilder.ToString();
    }
}

/// <summary>
/// Classe atta a gestire i data da controllare
/// </summary>
public class PeriodBlock{

    /// <summary>
    /// Proprietà per ottenere la stackpanel
    /// </summary>
    public StackPanel Sp;

    /// <summary>
    /// Proprietà per ottenere la stackpanel parent del controllo utilizzato per la chiamata
    /// </summary>
    public StackPanel SpOrigin;

    /// <summary>
    /// Proprietà per ottenere la stackpanel in cui risiede la stackpanel corrente della data iniziale
    /// </summary>
    public StackPanel SpDa { get { return (StackPanel)Sp.Children[1]; } }

    /// <summary>
    /// Proprietà per ottenere la stackpanel in cui risiede la stackpanel corrente della data finale
    /// </summary>
    public StackPanel SpTo { get { return (StackPanel)Sp.Children[3]; } }

    /// <summary>
    /// Proprietà per ottenere la textbox della data dello sp data iniziale
    /// </summary>
    public TextBox TbDateFrom { get { return (TextBox)SpDa.Children[0]; } }

    /// <summary>
    /// Proprietà per ottenere la textbox della data dello sp data finale
    /// </summary>
    public TextBox TbDateTo { get { return (TextBox)SpTo.Children[0]; } }

    /// <summary>
    /// Proprietà per ottenere il calendario dell'sp parent data iniziale
    /// </summary>
    public Calendar CalendarFrom { get { return (Calendar)((Viewbox)((StackPanel)((Border)((Popup)SpDa.Children[1]).Child).Child).Children[0]).Child; } }

    /// <summary>
    /// Proprietà per ottenere il calendario dell'sp parent data finale
    /// </summary>
    public Calendar CalendarTo { get { return (Calendar)((Viewbox)((StackPanel)((Border)((Popup)SpTo.Children[1]).Child).Child).Children[0]).Child; }  }

    /// <summary>
    /// Proprietà per lo slider delle ore start
    /// </summary>
    public Slider SliderHFrom { get { return (Slider)((StackPanel)((Border)((Popup)((StackPanel)Sp.Children[1]).Children[1]).Child).Child).Children[2]; } }

    /// <summary>
    /// Proprietà per lo slider delle minuti start
    /// </summary>
    public Slider SliderMFrom { get { return (Slider)((StackPanel)((Border)((Popup)((StackPanel)Sp.Children[1]).Children[1]).Child).Child).Children[3]; }  }

    /// <summary>
    /// Proprietà per lo slider delle ore stop
    /// </summary>
    public Slider SliderHTo { get { return (Slider)((StackPanel)((Border)((Popup)((StackPanel)Sp.Children[3]).Children[1]).Child).Child).Children[2]; }  }

    /// <summary>
    /// Proprietà per lo slider delle minuti stop
    /// </summary>
    public Slider SliderMTo { get { return (Slider)((StackPanel)((Border)((Popup)((StackPanel)Sp.Children[3]).Children[1]).Child).Child).Children[3]; }  }

    /// <summary>
    /// Proprietà per lo slider delle ore di SpOrigin
    /// </summary>
    public Slider SliderH { get { return (Slider)((StackPanel)((Border)((Popup)SpOrigin.Children[1]).Child).Child).Children[2]; }  }

    /// <summary>
    /// Proprietà per lo slider dei minuti di SpOrigin
    /// </summary>
    public Slider SliderM { get { return (Slider)((StackPanel)((Border)((Popup)SpOrigin.Children[1]).Child).Child).Children[3]; }  }

    /// <summary>
    /// Proprietà per la textbox della data di SpOrigin
    /// </summary>
    public TextBox TbDate { get { return (TextBox)SpOrigin.Children[0]; }  }

    /// <summary>
    /// Proprietà per la label della data
    /// </summary>
    public Label Label { get { return (Label)((StackPanel)((Border)((Popup)SpOrigin.Children[1]).Child).Child).Children[1]; }  }

    /// <summary>
    /// Getters cast fixed positions: Sp.Children[1] and [3] are the start and end panels, each with
    /// a TextBox at [0] and a Popup at [1]. The popup's panel holds the Viewbox with the Calendar
    /// at [0], a Label at [1] and the hour and minute sliders at [2] and [3]. This constructor
    /// leaves SpOrigin null, so SliderH, SliderM, TbDate and Label need the other one.
    /// </summary>
    public PeriodBlock(StackPanel sp)
    {
        Sp = sp;
    }

    // Overload della classe per avere il valore di tutti gli sp
    /// <summary>
    /// Costruttore della classe
    /// </summary>
    /// <param name="sender">Oggetto chiamante (deve essere necessariamente uno slier o Calendar)</param>
    public PeriodBlock(Object sender){
        // The types must match exactly: subclasses and other senders leave Sp and SpOrigin null,
        // and a null sender throws on GetType.
        if (sender.GetType() == typeof(Slider))
        {
            // The walk up goes Slider → StackPanel → Border → Popup → SpOrigin → Sp.
            Sp = (StackPanel)((StackPanel)((Popup)((Border)((StackPanel)((Slider)sender).Parent).Parent).Parent).Parent).Parent;
            SpOrigin = (StackPanel)((Popup)((Border)((StackPanel)((Slider)sender).Parent).Parent).Parent).Parent;
        }
        else if (sender.GetType() == typeof(Calendar))
        {
            // A Calendar adds its Viewbox as one extra level before the same chain.
            Sp = (StackPanel)((StackPanel)((Popup)((Border)((StackPanel)((Viewbox)((Calendar)sender).Parent).Parent).Parent).Parent).Parent).Parent;
            SpOrigin = (StackPanel)((Popup)((Border)((StackPanel)((Viewbox)((Calendar)sender).Parent).Parent).Parent).Parent).Parent;
        }
    }
}
