/*
 * Loads and stores report settings as one Report element in the application's XML settings
 * document, using Italian element names for each property. Retrive reads the first Report element
 * into a new object, and Save either overwrites that element in place or builds it under the
 * Impostazioni element before writing the file. The logo image travels as base64 text of a BMP
 * encoding, produced by ImageToString and turned back into an ImageSource by StringToImage, with
 * its display size kept in width and height attributes.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Ink;

public class ReportSettings {
    #region Variables

    private string _FilesPath;
    private Image _Image;
    private string _Title;
    private string _Society;
    private string _Author;
    private string _Comments;

    #endregion

    #region Properties - Getter & Setter

    public string FilesPath { get { return _FilesPath; } set { _FilesPath = value; } }
    public Image Image { get { return _Image; } set { _Image = value; } }
    public string Title { get { return _Title; } set { _Title = value; } }
    public string Society { get { return _Society; } set { _Society = value; } }
    public string Author { get { return _Author; } set { _Author = value; } }
    public string Comments { get { return _Comments; } set { _Comments = value; } }

    #endregion

    #region XML

    /// <summary>
    /// Only the first Report element is read; a missing child element makes the indexer return null
    /// and the read throw, and when no Report element exists the method returns null rather than an
    /// object with defaults.
    /// </summary>
    public static ReportSettings Retrive() {
        ReportSettings ric = new ReportSettings();
        XmlNodeList list = Xml.ReturnSettings("Report");

        if (list.Count > 0) {
            ric.FilesPath = list[0]["Percorso"].InnerText;

            ric.Image = new Image();
            ric.Image.Source = StringToImage(list[0]["Immagine"].InnerText);
            // Width and height are parsed with the current culture, matching the ToString calls in
            // Save, so a file written under one decimal separator may not parse under another.
            ric.Image.Width = Convert.ToDouble(list[0]["Immagine"].Attributes["width"].Value);
            ric.Image.Height = Convert.ToDouble(list[0]["Immagine"].Attributes["height"].Value);

            ric.Title = list[0]["Titolo"].InnerText;
            ric.Society = list[0]["Societa"].InnerText;
            ric.Author = list[0]["Autore"].InnerText;
            ric.Comments = list[0]["Commento"].InnerText;

            return ric;
        } else
            return null;
    }

    /// <summary>
    /// ric.Image must be set and its Source must be a BitmapSource, because ImageToString casts the
    /// source and encodes it before the document is written.
    /// </summary>
    public static void Save(ReportSettings ric) {        
        XmlDocument doc = Xml.ReturnSettings();
        XmlNode node, impostazioni_node, parent_node;
        XmlNodeList list = Xml.ReturnNodes(doc, "Report");               

        if (list.Count > 0) {
            list[0]["Percorso"].InnerText = ric.FilesPath;
            list[0]["Immagine"].InnerText = ImageToString(ric.Image.Source);
            list[0]["Immagine"].Attributes["width"].Value = ric.Image.Width.ToString();
            list[0]["Immagine"].Attributes["height"].Value = ric.Image.Height.ToString();
            list[0]["Titolo"].InnerText = ric.Title;
            list[0]["Societa"].InnerText = ric.Society;
            list[0]["Autore"].InnerText = ric.Author;
            list[0]["Commento"].InnerText = ric.Comments;
        } else {
            impostazioni_node = doc.GetElementsByTagName("Impostazioni")[0];
            doc.AppendChild(impostazioni_node);

            //<Report>
            parent_node = Xml.CreateNode(doc, impostazioni_node, "Report", "", false);
            // These element names must stay identical to the ones Retrive looks up, or a saved
            // file will not load back.
            Xml.CreateNode(doc, parent_node, "Percorso", ric.FilesPath, false);
            node = Xml.CreateNode(doc, parent_node, "Immagine", ImageToString(ric.Image.Source), false);
            Xml.CreateAttribute(doc, node, "width", ric.Image.Width.ToString());
            Xml.CreateAttribute(doc, node, "height", ric.Image.Height.ToString());
            Xml.CreateNode(doc, parent_node, "Titolo", ric.Title, false);
            Xml.CreateNode(doc, parent_node, "Societa", ric.Society, false);
            Xml.CreateNode(doc, parent_node, "Autore", ric.Author, false);
            Xml.CreateNode(doc, parent_node, "Commento", ric.Comments, false);
        }

        doc.Save(Configuration.PathSettings);
    }

    /// <summary>
    /// Input must be valid base64 text of a BMP image; only the decoder's first frame is returned.
    /// </summary>
    public static ImageSource StringToImage(string img) {
        byte[] photo = Convert.FromBase64String(img);
        MemoryStream stream = new MemoryStream(photo);
        BmpBitmapDecoder decoder = new BmpBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.Default);
        ImageSource source = decoder.Frames[0];
        
        return source;
    }

    public static string ImageToString(ImageSource img) {        
        MemoryStream stream = new MemoryStream();        
        // The image becomes a single-frame BMP; for n bytes the base64 text is 4 × ceil(n / 3)
        // characters long, so 70 bytes give 96 characters.
        new BmpBitmapEncoder { Frames = { BitmapFrame.Create((BitmapSource)img) } }.Save(stream);        
        stream.Flush();

        return  Convert.ToBase64String(stream.ToArray());        
    }
    
    public static byte[] ImageToByte(ImageSource img) {
        MemoryStream stream = new MemoryStream();        
        // Applies the same BMP encoding as ImageToString but returns the raw bytes instead of
        // base64 text.
        new BmpBitmapEncoder { Frames = { BitmapFrame.Create((BitmapSource)img) } }.Save(stream);        
        stream.Flush();

        return stream.ToArray();        
    }

    #endregion /XML
}
