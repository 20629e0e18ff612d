using System;
using System.Linq;
using System.Windows;
using System.Xml;
using System.IO;

/*
 * Classe che gestisce l'accesso ai file di configurazione in XML
 * 
 * refernces:
 * http://www.codeproject.com/Articles/14880/XML-Editing-With-C
 * http://www.codeproject.com/Articles/11245/Taking-XPath-beyond-the-basics
 */
public static class Xml
{
    /// <summary>
    /// aggiungi nodo
    /// referenced from: http://www.codeproject.com/Articles/14880/XML-Editing-With-C
    /// </summary>
    /// <param name="xml"></param>
    /// <param name="fatherNode"></param>
    /// <param name="nodeName"></param>
    /// <param name="text"></param>
    /// <param name="prepend"></param>
    public static XmlNode CreateNode(XmlDocument xml, XmlNode fatherNode, string nodeName, string text, bool prepend = false)
    {
        //We need to recreate the Element
        XmlNode node = xml.CreateElement(nodeName);

        //Remeber we need to assign it an InnerText
        node.InnerText = text;

        //Finaly we attach our "ToAdd" element
        if (prepend) fatherNode.PrependChild(node);
        else fatherNode.AppendChild(node);
        // The node is returned so callers can attach children to it.
        return node;
    }

    /// <summary>
    /// Aggiorna nodo XML prendendo in input la stringa del nodo
    /// </summary>
    /// <param name="xml"></param>
    /// <param name="nodeName"></param>
    /// <param name="text"></param>
    public static void UpdateNode(XmlDocument xml, string nodeName, string text)
    {
        // Only the first element with this name in document order is changed. If there is none,
        // the indexer is null and setting InnerText throws.
        xml.GetElementsByTagName(nodeName)[0].InnerText = text;
    }

    /// <summary>
    /// Nodo creato al volo come attributo, metodo invocabile N volte per N attributi diversi
    /// referenced from: http://www.csharp-station.com/Tutorial/CSharp/Lesson23
    /// </summary>
    /// <param name="xml"></param>
    /// <param name="node"></param>
    /// <param name="attributeName"></param>
    /// <param name="value"></param>
    public static XmlAttribute CreateAttribute(XmlDocument xml, XmlNode node, string attributeName, string value)
    {
        // Append replaces any attribute on the node with the same name, so calling this again
        // overwrites the value.
        XmlAttribute attribute = xml.CreateAttribute(attributeName);
        // assign value to the attribute.
        attribute.Value = value;
        // append the attribute to the node.
        node.Attributes.Append(attribute);
        return attribute;
    }

    /// <summary>
    /// Aggiorna attributo nodo xml 
    /// </summary>
    /// <param name="node"></param>
    /// <param name="attributeName"></param>
    /// <param name="value"></param>
    public static void UpdateAttribute(XmlNode node, string attributeName, string value)
    {
        // The attribute must already exist on the node, or the lookup is null.
        node.Attributes[attributeName].InnerText = value;
    }

    /// <summary>
    /// ritorna i nodi passati in input come XmlNodeList
    /// </summary>
    /// <param name="nodeName"></param>
    /// <returns></returns>
    public static XmlNodeList ReturnNodes(XmlDocument xml, string nodeName)
    {
        // The list is live: nodes added to the document later show up in it.
        return xml.GetElementsByTagName(nodeName);
    }

    /*
     * Gestione file di settings
     */

    /// <summary>
    /// Creazione del file di configurazione da zero
    /// </summary>
    public static void CreateSettingsFile()
    {
        //uso variabili private perchè skippo le funzioni di setting di valori e la funzione di query per ogni file creato
        XmlDocument xml = new XmlDocument();
        // The declaration goes in before the root. XmlDocument accepts only one root element.
        xml.AppendChild(xml.CreateXmlDeclaration("1.0", "UTF-8", null));
        xml.AppendChild(xml.CreateElement("Impostazioni"));
        XmlNode path = Xml.CreateNode(xml, xml.DocumentElement, "Percorsi", "");
        // Both folders start out as the current user's Desktop.
        Xml.CreateNode(xml, path, "Esportazione", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        Xml.CreateNode(xml, path, "Campagnia", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        //salvataggio del file xml
        xml.Save(Configuration.PathSettings);
    }

    /// <summary>
    /// Ritorna XMLdocument di settings
    /// </summary>
    /// <returns></returns>
    public static XmlDocument ReturnSettings()
    {
        //se il file non esiste lo crea da zero
        if (!File.Exists(Configuration.PathSettings)) CreateSettingsFile();

        //apertura lettura file con libreria xml
        XmlDocument xml = new XmlDocument();
        // Load throws if the file is not well-formed XML. A missing file was already created
        // above.
        xml.Load(Configuration.PathSettings);
        return xml;
    }

    /// <summary>
    /// ritorna il nodo nomi delle impostazioni
    /// </summary>
    /// <returns></returns>
    public static XmlNodeList ReturnSettings(string nomeNodo)
    {
        // Each call loads a new copy from disk. Edits to the returned nodes stay in memory unless
        // the caller saves that document.
        XmlDocument xml = ReturnSettings();
        return ReturnNodes(xml, nomeNodo);
    }

    /// <summary>
    /// restituisce il percorso esportazione
    /// </summary>
    /// <returns></returns>
    public static string GetExportationPath()
    {
        //controllo se ci sono settings
        XmlNodeList paths = ReturnSettings("Percorsi");
        if (paths == null || paths.Count == 0)
        {
            //non ci sono settings percorsi quindi devo crearne altri altrimento il ritorno è nullo
            XmlDocument xml = ReturnSettings();
            // The root element must be named Impostazioni; any other root gives no node to attach
            // Percorsi to.
            XmlNode impostazioni = ReturnNodes(xml, "Impostazioni")[0];
            // Prepending puts Percorsi before the root's other children. GetElementsByTagName
            // works in document order, so later [0] lookups find this node first.
            XmlNode p = Xml.CreateNode(xml, impostazioni, "Percorsi", "",true);
            Xml.CreateNode(xml, p, "Esportazione", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            Xml.CreateNode(xml, p, "Campagnia", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            xml.Save(Configuration.PathSettings);
        }
        // ReturnSettings loads the file again here, so this reads what was just saved. The indexer
        // picks the first child named Esportazione, and is null if there is none.
        return ReturnSettings("Percorsi")[0]["Esportazione"].InnerText;
    }

    /// <summary>
    /// setta il percorso di esportazione nel file di impostazioni
    /// </summary>
    /// <param name="esp"></param>
    public static void SetExportationPath(string esp)
    {
        // The file is read, changed and written back whole. If it is missing, it is first created
        // with Desktop defaults.
        XmlDocument xml = ReturnSettings();
        XmlNodeList paths = ReturnNodes(xml, "Percorsi");
        if (paths == null || paths.Count == 0)
        {
            XmlNode impostazioni = ReturnNodes(xml, "Impostazioni")[0];
            XmlNode p = Xml.CreateNode(xml, impostazioni, "Percorsi", "", true);
            Xml.CreateNode(xml, p, "Esportazione", esp);
            Xml.CreateNode(xml, p, "Campagnia", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        }
        else
        {
            // Only the first Percorsi is updated. Any later copies keep their old values.
            paths[0]["Esportazione"].InnerText = esp;
        }
        xml.Save(Configuration.PathSettings);

    }

    /// <summary>
    /// restituisce il percorso della campagnia
    /// </summary>
    /// <returns></returns>
    public static string GetSavePath()
    {
        //controllo se ci sono settings
        XmlNodeList paths = ReturnSettings("Percorsi");
        if (paths == null || paths.Count == 0)
        {
            //non ci sono settings percorsi quindi devo crearne altri altrimento il ritorno è nullo
            XmlDocument xml = ReturnSettings();
            XmlNode impostazioni = ReturnNodes(xml, "Impostazioni")[0];
            XmlNode p = Xml.CreateNode(xml, impostazioni, "Percorsi", "");
            Xml.CreateNode(xml, p, "Esportazione", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            Xml.CreateNode(xml, p, "Campagnia", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            xml.Save(Configuration.PathSettings);
        }
        return ReturnSettings("Percorsi")[0]["Campagnia"].InnerText;
    }

    /// <summary>
    /// setta il percorso della campagnia nel file di impostazioni
    /// </summary>
    /// <param name="camp"></param>
    public static void SetSavePath(string camp)
    {
        XmlDocument xml = ReturnSettings();
        XmlNodeList paths = ReturnNodes(xml, "Percorsi");
        if (paths == null || paths.Count == 0)
        {
            XmlNode impostazioni = ReturnNodes(xml, "Impostazioni")[0];
            XmlNode p = Xml.CreateNode(xml, impostazioni, "Percorsi", "");
            Xml.CreateNode(xml, p, "Esportazione", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            Xml.CreateNode(xml, p, "Campagnia", camp);
        }
        else
        {
            paths[0]["Campagnia"].InnerText = camp;
        }
        xml.Save(Configuration.PathSettings);

    }
}
