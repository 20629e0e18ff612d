/*
 * Reads and writes the interface language kept as a Lingua element in the settings XML. When no
 * language is saved, it falls back to the current thread culture.
 */
using System.Threading;
using System.Windows;
using System.Xml;

public static class LanguageManager
{
    public static string GetLanguage()
    {
        XmlNodeList nodes = Xml.ReturnSettings("Lingua");

        if (nodes.Count > 0)
            return nodes[0].InnerText;
        else
            return Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
    }

    public static void Save(string language)
    {
        XmlDocument doc = Xml.ReturnSettings();
        XmlNodeList nodes = Xml.ReturnNodes(doc, "Lingua");

        if (nodes.Count > 0)
            nodes[0].InnerText = language;
        else
            Xml.CreateNode(doc, doc.GetElementsByTagName("Impostazioni")[0], "Lingua", language, false);

        doc.Save(Configuration.PathSettings);
    }
}
