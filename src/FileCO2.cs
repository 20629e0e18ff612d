/*
 * Reads and writes a binary measurement file with three parts: a 12-byte header, a run of 6-byte
 * CO2/temperature/humidity records, and a footer. The header holds the interval in seconds, the
 * origin time in seconds since 1970, a unit byte, and at byte 8 the offset where the records end.
 * The footer has fixed-size campaign fields followed by 8-byte period pairs. CheckFile validates
 * that offset, repairs a zero one, and calls the private CreateFooter when no footer exists yet;
 * that method fills one from the file name and the measurement dates. GetCampaignInfo and both
 * GetMeasurements read the parts back, and the public CreateFooter replaces the footer after
 * RewriteFile truncates the file. Each method closes its stream before the next one reopens the
 * file, and most swallow read errors, returning partial or default results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.IO;
using System.Text;


public static class FileCO2
{
    /// <summary>
    /// Ok means the footer offset lies inside the file and WrongFile means it points past the end.
    /// Problem covers empty, too short or unreadable files, and also a file whose zero offset
    /// CheckFile has just repaired.
    /// </summary>
    public enum ChekResult { Ok, Problem, WrongFile };
    /// <summary>
    /// Holds campaign data in memory. GetCampaignInfo fills the footer fields and Path, and the
    /// public CreateFooter writes the footer fields back; FileName, Image, Width and Height are not
    /// read or written in this file.
    /// </summary>
    public class CampaignInfo
    {
        private string campaignName;
        private string operatorCampaign;
        private string place;
        private DateTime startDate;
        private DateTime stopDate;
        private string comment;
        private bool confinementIndex;
        /// <summary>
        /// Stays null when GetCampaignInfo fails before it reaches the period list.
        /// </summary>
        private List<DateTime[]> periods = null;
        private string fileName;
        private string path;
        private ImageSource image;
        private double width;
        private double height;

        #region PROPERTIES
        public string CampaignName { get => campaignName; set => campaignName = value; }
        public string Operator { get => operatorCampaign; set => operatorCampaign = value; }
        public string Place { get => place; set => place = value; }
        public DateTime StartDate { get => startDate; set => startDate = value; }
        public DateTime StopDate { get => stopDate; set => stopDate = value; }
        public string Comment { get => comment; set => comment = value; }
        public bool ConfinementIndex { get => confinementIndex; set => confinementIndex = value; }
        public List<DateTime[]> Periods { get => periods; set => periods = value; }
        public string FileName { get => fileName; set => fileName = value; }
        public string Path { get => path; set => path = value; }
        public ImageSource Image { get => image; set => image = value; }
        public double Width { get => width; set => width = value; }
        public double Height { get => height; set => height = value; }
        #endregion
    }
    /// <summary>
    /// The UInt32 stored at this offset is where the records end and the footer begins; the value 0
    /// is treated as not yet set.
    /// </summary>
    static readonly byte ByteSizePosition = 8;     // décalage en octet en partant du byte initial pour atteindre la taille du header
    /// <summary>
    /// Field widths in bytes. Text is UTF-16, so 32 bytes hold 16 characters. The fixed footer
    /// totals 32+200+200+4+4+500+1 = 941 bytes; the comment width is an int because 500 does not
    /// fit in a byte.
    /// </summary>
    static readonly byte DimensionByteCampaignName = 32;
    static readonly byte DimensionByteOperator = 200;
    static readonly byte DimensionBytePlace = 200;
    static readonly byte DimensionByteStartDate = 4;
    static readonly byte DimensionByteStopDate = 4;
    static readonly byte DimensionByteConfinementIndex = 1;
    static readonly int DimensionByteComment = 500;
    /// <summary>
    /// Each period takes two of these, the start seconds first, then the stop seconds.
    /// </summary>
    static readonly byte DimensionBytePeriodDate = 4;  // DateTime[] représentant une période

    /// <summary>
    /// Returns the state of the footer offset and, when createFooter is true, appends a default
    /// footer if the file has none. A file shorter than 12 bytes makes ReadUInt32 throw, so the
    /// result stays Problem.
    /// </summary>
    public static ChekResult CheckFile(string path, bool createFooter = true)
    {
        BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open));
        byte[] bytes = new byte[3];
        int n = reader.Read(bytes, 0, 3);
        ChekResult res = ChekResult.Problem;


        // Zero bytes read means an empty file, which is left untouched and reported as Problem.
        if (n != 0)
        {
            try
            {
                reader.BaseStream.Seek(ByteSizePosition, SeekOrigin.Begin);  // on se positionne au début du champs spécifiant la taille du header
                long sizeHead = reader.ReadUInt32(); // on lit la taille du header
                long sizeTot = reader.BaseStream.Length;
                reader.Close();

                // A zero offset is replaced by the current file length, which places the footer at
                // the end of the existing data. The result still stays Problem in that case.
                if (sizeHead == 0)
                {
                    BinaryWriter writer = new BinaryWriter(File.Open(path, FileMode.Open));
                    writer.Seek(ByteSizePosition, SeekOrigin.Begin);  // on se positionne au début du champs spécifiant la taille du header

                    writer.Write((uint)writer.BaseStream.Length);
                    writer.Close();
                }
                else if (sizeHead > sizeTot)
                    res = ChekResult.WrongFile;
                else
                    res = ChekResult.Ok;

                // A footer is created only when nothing follows the data: either the offset equals
                // the length, or it was just set to the length. For example, a 612-byte file with
                // offset 612 gets 941 bytes appended, giving 1553 bytes.
                if (((sizeHead == sizeTot) && createFooter) || ((sizeHead == 0) && createFooter))
                    CreateFooter(path);
            }
            catch { reader.Close(); }  // si problème, res reste à ChekResult.Problem
        }
        else
            reader.Close();

        return res;
    }

    /// <summary>
    /// Replaces the footer with the values in campaign, including its periods. A WrongFile result
    /// makes it do nothing.
    /// </summary>
    public static void CreateFooter(string path, CampaignInfo campaign)
    {
        // createFooter is false so that no default footer is written just before this one
        // overwrites it.
        ChekResult check = CheckFile(path, false);

        if ((check == ChekResult.Ok) || (check == ChekResult.Problem))
        {
            // Truncation drops the old period pairs first. Without it, a shorter new period list
            // would leave old pairs behind, and GetCampaignInfo would read them back.
            RewriteFile(path);

            BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open));
            BinaryWriter writer = null;
            byte[] bytes = new byte[3];
            int n = reader.Read(bytes, 0, 3);
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0);

            string campaignName = campaign.CampaignName ?? "";
            string operatorName = campaign.Operator ?? "";
            string place = campaign.Place ?? "";
            string comment = campaign.Comment ?? "";

            // Pads to exactly 16 characters, which is 32 bytes in UTF-16: "Test" becomes "Test^"
            // plus 11 'n'. Text of 16 characters or more is cut to the field size by the write
            // count. A '^' inside the text cuts it short when Correction reads it back. A null
            // field is written as empty.
            if (campaignName.Length < DimensionByteCampaignName / 2)
                campaignName = campaignName + "^" + new string('n', DimensionByteCampaignName / 2 - (campaignName.Length + 1));

            if (operatorName.Length < DimensionByteOperator / 2)
                operatorName = operatorName + "^" + new string('n', DimensionByteOperator / 2 - (operatorName.Length + 1));

            if (place.Length < DimensionBytePlace / 2)
                place = place + "^" + new string('n', DimensionBytePlace / 2 - (place.Length + 1));
            
            if (comment.Length < DimensionByteComment / 2)
                comment = comment + "^" + new string('n', DimensionByteComment / 2 - (comment.Length + 1));


            if (n != 0)
            {
                try
                {
                    reader.BaseStream.Seek(ByteSizePosition, SeekOrigin.Begin);  // on se positionne au début du champs spécifiant la taille du header
                    int posStartHead = (int)reader.ReadUInt32(); // on lit la taille du header
                    reader.Close();

                    Encoding ae = Encoding.Unicode;
                    writer = new BinaryWriter(File.Open(path, FileMode.Open));

                    // The fields are written over the existing footer, and writing past the
                    // current end extends the file.
                    writer.Seek(posStartHead, SeekOrigin.Begin);  // on se positionne en début du header actuel

                    // Fixed widths keep every field at a fixed offset from the footer start, which
                    // is what GetCampaignInfo and RewriteFile rely on.
                    writer.Write(ae.GetBytes(campaignName), 0, DimensionByteCampaignName);
                    writer.Write(ae.GetBytes(operatorName), 0, DimensionByteOperator);
                    writer.Write(ae.GetBytes(place), 0, DimensionBytePlace);

                    // Convert.ToInt32 rounds the seconds. A date whose offset from 1970 does not
                    // fit in an int throws OverflowException, which the catch below absorbs,
                    // leaving the footer written only up to that field.
                    int timeStartDate = System.Convert.ToInt32((campaign.StartDate - origin).TotalSeconds);
                    byte[] buffer4 = BitConverter.GetBytes(timeStartDate);
                    writer.Write(buffer4, 0, DimensionByteStartDate);

                    int timeStopDate = System.Convert.ToInt32((campaign.StopDate - origin).TotalSeconds);
                    buffer4 = BitConverter.GetBytes(timeStopDate);
                    writer.Write(buffer4, 0, DimensionByteStopDate);

                    writer.Write(ae.GetBytes(comment), 0, DimensionByteComment);

                    // BitConverter gives a single byte for a bool, 1 for true and 0 for false.
                    writer.Write(BitConverter.GetBytes(campaign.ConfinementIndex), 0, DimensionByteConfinementIndex);

                    // Each pair is appended after the confinement byte. An array with fewer than
                    // two elements throws IndexOutOfRangeException, which ends the write through
                    // the catch.
                    if ((campaign.Periods != null) && (campaign.Periods.Count > 0))
                    {
                        foreach (DateTime[] periode in campaign.Periods)
                        {
                            writer.Write(BitConverter.GetBytes(System.Convert.ToInt32((periode[0] - origin).TotalSeconds)), 0, DimensionBytePeriodDate);
                            writer.Write(BitConverter.GetBytes(System.Convert.ToInt32((periode[1] - origin).TotalSeconds)), 0, DimensionBytePeriodDate);
                        }
                    }

                    writer.Close();
                }
                catch
                {
                    try
                    {
                        if (writer != null)
                            writer.Close();
                    }
                    catch { }

                }
            }
            else
                reader.Close();

        }
    }

    /// <summary>
    /// Returns the footer of a file as a CampaignInfo. Because CheckFile runs with createFooter
    /// true, a file without a footer first gets a default one.
    /// </summary>
    public static CampaignInfo GetCampaignInfo(string path)
    {
        CheckFile(path);
        // The text fields start as empty strings so that they are never null when the footer
        // cannot be read.
        CampaignInfo infoCampaign = new CampaignInfo();
        infoCampaign.CampaignName = "";  // pour test si vide
        infoCampaign.Operator = "";   
        infoCampaign.Place = ""; 
        infoCampaign.Comment = "";

        infoCampaign.Path = path;

        BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open));

        byte[] bytes = new byte[3];
        int n = reader.Read(bytes, 0, 3);
        int sizeHead;
        Encoding ae;
        DateTime startDate, stopDate;

        if (n != 0)
        {
            try
            {
                reader.BaseStream.Seek(ByteSizePosition, SeekOrigin.Begin);  // on se positionne au début du champs spécifiant la taille du header
                sizeHead = (int)reader.ReadUInt32(); // on lit la taille du header

                reader.BaseStream.Seek(sizeHead, SeekOrigin.Begin);  // on se positionne au début du header
                // ReadByte throws at end of file when not even one footer byte exists, so such a
                // file returns the defaults set above.
                reader.ReadByte();    // on lit une fois pour qu'après on puisse remonter en arrière à l'origine du header

                reader.BaseStream.Seek(sizeHead, SeekOrigin.Begin);  // on se positionne au début du header
  
                ae = Encoding.Unicode;
                bytes = new byte[DimensionByteCampaignName];
                // A short read does not throw; the missing bytes stay zero in the buffer.
                reader.Read(bytes, 0, DimensionByteCampaignName);
                infoCampaign.CampaignName = Correction(ae.GetString(bytes));

                bytes = new byte[DimensionByteOperator];
                reader.Read(bytes, 0, DimensionByteOperator);
                infoCampaign.Operator = Correction(ae.GetString(bytes));
                
                bytes = new byte[DimensionBytePlace];
                reader.Read(bytes, 0, DimensionBytePlace);
                infoCampaign.Place = Correction(ae.GetString(bytes));
                
                infoCampaign.StartDate = new DateTime(1970, 01, 01).AddSeconds((int)reader.ReadUInt32());
                infoCampaign.StopDate = new DateTime(1970, 01, 01).AddSeconds((int)reader.ReadUInt32());
                
                bytes = new byte[DimensionByteComment];
                reader.Read(bytes, 0, DimensionByteComment);
                infoCampaign.Comment = Correction(ae.GetString(bytes));
                
                infoCampaign.ConfinementIndex = reader.ReadBoolean();

                infoCampaign.Periods = new List<DateTime[]>();
                // This loop ends only when a ReadUInt32 reaches the end of the file and the catch
                // closes the reader. A trailing half pair of 4 bytes is dropped.
                while(true)
                {
                    startDate = new DateTime(1970, 01, 01).AddSeconds((int)reader.ReadUInt32());
                    stopDate = new DateTime(1970, 01, 01).AddSeconds((int)reader.ReadUInt32());
                    infoCampaign.Periods.Add(new DateTime[] { startDate, stopDate });   
                }
            }
            catch
            {
                reader.Close();
            }
        }
        else
            reader.Close();

        return infoCampaign;
    }

    /// <summary>
    /// Returns everything from index 26 with ".CO2" (case-sensitive) removed, so a name ending in
    /// "Lab.CO2" there gives "Lab". Any name not starting with "PREC" gives "". A "PREC" name
    /// shorter than 26 characters throws.
    /// </summary>
    public static string GetCampaignNameFromFileName(string fileName)
    {
        string res = "";
        if (fileName.StartsWith("PREC"))
        {
            res = fileName.Substring(26);
            res = res.Replace(".CO2","");
        }
        return res;
    }

    /// <summary>
    /// Reads fixed positions: year at 5–8, month at 10–11, day at 13–14, hour at 16–17, minute at
    /// 19–20 and second at 22–23. Non-digits throw FormatException.
    /// </summary>
    public static DateTime GetStartDateFromFileName(string fileName)
    {
        int year = Convert.ToInt32(fileName.Substring(5, 4));
        int month = Convert.ToInt32(fileName.Substring(10, 2));
        int day = Convert.ToInt32(fileName.Substring(13, 2));
        int hours = Convert.ToInt32(fileName.Substring(16, 2));
        int minutes = Convert.ToInt32(fileName.Substring(19, 2));
        int seconds = Convert.ToInt32(fileName.Substring(22, 2));

        return new DateTime(year, month, day, hours, minutes, seconds);
    }

    /// <summary>
    /// Returns every record between the header and the footer offset; the first is dated at the
    /// header origin. Empty or truncated files give an empty or partial list.
    /// </summary>
    public static List<Measurement> GetMeasurements(string path)
    {
        // La première mesure du fichier est enregistrée à la date du header
        List<Measurement> listMeasurements = new List<Measurement>();
        BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open));
        byte[] bytes = new byte[3];
        int n = reader.Read(bytes, 0, 3);

        if(n != 0)
        {
            try
            {
                // lecture du header
                reader.BaseStream.Seek(0, SeekOrigin.Begin);  // on se positionne au début du fichier
                int timeSec = reader.ReadUInt16(); // on lit la durée entre deux mesures (en secondes)
                int timeOrigin = (int)reader.ReadUInt32(); // on lit la date d'origine
                DateTime origin = new DateTime(1970, 01, 01, 0, 0, 0, 0).AddSeconds(timeOrigin); // date d'origine
                int unit = reader.ReadByte();  // 0 -> C°, 1 -> F°
                // The spare byte at offset 7 is skipped so that the next read lands on the offset
                // field at byte 8.
                reader.ReadByte();   // on lit un bit pour s'emplacer à l'adresse de la position de la taille du header
                // The records start at position 12, so an offset of 612 gives (612-12)/6 = 100
                // records. An offset of 0 gives a negative count, and the loop does not run.
                int sizeHead = System.Convert.ToInt32((reader.ReadUInt32() - reader.BaseStream.Position) / 6);   // taille du bloc d'entête en octets (6 octets -> (CO2, T°, humidity))

                for (int i = 0; i < sizeHead; i++)
                {
                    Measurement m = new Measurement();
                    m.CO2 = reader.ReadUInt16();
                    m.Temperature = reader.ReadInt16();
                    // Temperature is stored in hundredths of a degree: a raw 2150 gives 21.5, and
                    // with unit F it becomes 21.5*1.8+32 = 70.7. Any unit byte other than 0 counts
                    // as F.
                    m.Temperature = m.Temperature / 100;
                    m.Humidity = reader.ReadUInt16();
                    m.Humidity = m.Humidity / 100;
                    m.Unit = unit == 0 ? "C" : "F";
                    if (m.Unit == "F")
                        m.Temperature = Math.Round(m.Temperature * 1.8 + 32, 2);
                    // Dates are chained rather than stored: with a 60-second interval, the third
                    // record is at origin plus 120 seconds.
                    m.Date = listMeasurements.Count > 0 ? listMeasurements[listMeasurements.Count - 1].Date.AddSeconds(timeSec) : origin;
                    listMeasurements.Add(m);    
                }
            }
            catch { }
        }
        reader.Close();
        return listMeasurements;
    }

    /// <summary>
    /// Same reading as the single-argument overload, then keeps only the records dated within the
    /// range, both ends included. The whole file is read before filtering.
    /// </summary>
    public static List<Measurement> GetMeasurements(string path, DateTime startDate, DateTime stopDate)
    {
        // La première mesure du fichier est enregistrée à la date du header
        List<Measurement> listMeasurements = new List<Measurement>();
        BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open));
        byte[] bytes = new byte[3];
        int n = reader.Read(bytes, 0, 3);

        if (n != 0)
        {
            try
            {
                // lecture du header
                reader.BaseStream.Seek(0, SeekOrigin.Begin);  // on se positionne au début du fichier
                int timeSec = reader.ReadUInt16(); // on lit la durée entre deux mesures (en secondes)
                int timeOrigin = (int)reader.ReadUInt32(); // on lit la date d'origine
                DateTime origin = new DateTime(1970, 01, 01, 0, 0, 0, 0).AddSeconds(timeOrigin); // date d'origine
                int unit = reader.ReadByte();  // 0 -> C°, 1 -> F°
                reader.ReadByte();   // on lit un bit pour s'emplacer à l'adresse de la position de la taille du header
                int sizeHead = (int)((reader.ReadUInt32() - reader.BaseStream.Position) / 6);   // taille du bloc d'entête en octets (6 octets -> (CO2, T°, humidity))

                for (int i = 0; i < sizeHead; i++)
                {
                    Measurement m = new Measurement();
                    m.CO2 = reader.ReadUInt16();
                    m.Temperature = reader.ReadInt16();
                    m.Temperature = m.Temperature / 100;
                    m.Humidity = reader.ReadUInt16();
                    m.Humidity = m.Humidity / 100;
                    m.Unit = unit == 0 ? "C" : "F";
                    if (m.Unit == "F")
                        m.Temperature = Math.Round(m.Temperature * 1.8 + 32, 2);
                    m.Date = listMeasurements.Count > 0 ? listMeasurements[listMeasurements.Count - 1].Date.AddSeconds(timeSec) : origin;
                    listMeasurements.Add(m);
                }
            }
            catch { }
        }
        reader.Close();
        listMeasurements = listMeasurements.Where((meas) => meas.Date >= startDate && meas.Date <= stopDate).ToList();
            
        return listMeasurements;
    }
    /// <summary>
    /// Cuts the text at the first '^', the end marker written by both CreateFooter methods. A
    /// leading '^' gives "", and text without '^' is returned whole, padding included.
    /// </summary>
    private static string Correction(string text)
    {
        if (text.Contains("^"))
        {
            if (text.StartsWith("^"))
                text = "";
            else
                text = text.Substring(0, text.IndexOf("^"));
        }
        return text;
    }
    /// <summary>
    /// Writes a default footer at the stored offset. It uses the campaign name from the file name,
    /// empty operator, place and comment, and the first and last measurement dates.
    /// </summary>
    private static void CreateFooter(string path)  // crée un footer avec quelques informations contenues dans le notom du fichier
    {
        // The measurements are read first; GetMeasurements closes its stream before this method
        // opens the file again.
        List<Measurement> listMeasurements = GetMeasurements(path);
        BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open));
        BinaryWriter writer = null;
        byte[] bytes = new byte[3];
        int n = reader.Read(bytes, 0, 3);
        DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0);

        // Only the part after the last backslash is used. Without a backslash, LastIndexOf returns
        // -1, so the whole path is taken.
        string text = GetCampaignNameFromFileName(path.Substring(path.LastIndexOf("\\") + 1));

        if (text.Length < DimensionByteCampaignName / 2)
            text = text + "^" + new string('n', DimensionByteCampaignName / 2 - (text.Length + 1));


        if (n != 0)
        {
            try
            {
                reader.BaseStream.Seek(ByteSizePosition, SeekOrigin.Begin);  // on se positionne au début du champs spécifiant la taille du header
                int posStartHead = (int)reader.ReadUInt32(); // on lit la taille du header
                reader.Close();

                Encoding ae = Encoding.Unicode;
                writer = new BinaryWriter(File.Open(path, FileMode.Open));

                writer.Seek(posStartHead, SeekOrigin.Begin);  // on se positionne en début du header actuel
                
                writer.Write(ae.GetBytes(text), 0, DimensionByteCampaignName);
                // Starting each field with '^' makes Correction read it back as an empty string.
                writer.Write(ae.GetBytes(new string('^', 1) + new string('n', DimensionByteOperator / 2 - 1)), 0, DimensionByteOperator);
                writer.Write(ae.GetBytes(new string('^', 1) + new string('n', DimensionBytePlace / 2 - 1)), 0, DimensionBytePlace);

                // With no records, both dates are written as 0, which reads back as 1970-01-01.
                if (listMeasurements.Count > 0)
                {
                    int timeStartDate = System.Convert.ToInt32((listMeasurements[0].Date - origin).TotalSeconds);
                    byte[] buffer4 = BitConverter.GetBytes(timeStartDate);
                    writer.Write(buffer4, 0, DimensionByteStartDate);
                }
                else
                    writer.Write(BitConverter.GetBytes(0), 0, DimensionByteStartDate);

                if (listMeasurements.Count > 0)
                {
                    int timeStopDate = System.Convert.ToInt32((listMeasurements[listMeasurements.Count - 1].Date - origin).TotalSeconds);
                    byte[] buffer4 = BitConverter.GetBytes(timeStopDate);
                    writer.Write(buffer4, 0, DimensionByteStopDate);
                }
                else
                    writer.Write(BitConverter.GetBytes(0), 0, DimensionByteStopDate);


                writer.Write(ae.GetBytes(new string('^', 1) + new string('n', DimensionByteComment / 2 - 1)), 0, DimensionByteComment);
                // No period pairs are written, so GetCampaignInfo returns an empty period list for
                // this footer.
                writer.Write(BitConverter.GetBytes(false), 0, DimensionByteConfinementIndex);


                writer.Close();
            }
            catch
            {
                try
                {
                    if (writer != null)
                        writer.Close();
                }
                catch { }

            }
        }
        else
            reader.Close();

    }

    /// <summary>
    /// Rebuilds the file from the data part and the fixed footer fields only, which discards the
    /// period pairs and anything else after the confinement byte.
    /// </summary>
    private static void RewriteFile(string path)  // réécrit le fichier dans le même format. C'est utile si format de fichier évolue, on renote tous les .co2
    {
        BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open));
        List<byte[]> dataTot = new List<byte[]>();

        byte[] bytes = new byte[3];
        int n = reader.Read(bytes, 0, 3);

        if (n != 0)
        {
            try
            {

                reader.BaseStream.Seek(ByteSizePosition, SeekOrigin.Begin);  // on se positionne au début du champs spécifiant la taille du header
                int sizeHead = (int)reader.ReadUInt32(); // on lit la taille du header
                reader.BaseStream.Seek(0, SeekOrigin.Begin);  // on se positionne au début du fichier

                bytes = new byte[sizeHead];
                reader.Read(bytes, 0, bytes.Length);
                dataTot.Add(bytes);

                // This throws when no footer byte exists; the catch then keeps only the data part.
                reader.ReadByte();
                reader.BaseStream.Seek(sizeHead, SeekOrigin.Begin);  // on se positionne au début du header

                Encoding ae = Encoding.Unicode;
                bytes = new byte[DimensionByteCampaignName];
                // A short read leaves zeros, so an existing footer is always rewritten as the full
                // 941 bytes.
                reader.Read(bytes, 0, DimensionByteCampaignName);
                dataTot.Add(bytes);
                bytes = new byte[DimensionByteOperator];
                reader.Read(bytes, 0, DimensionByteOperator);
                dataTot.Add(bytes);
                bytes = new byte[DimensionBytePlace];
                reader.Read(bytes, 0, DimensionBytePlace);
                dataTot.Add(bytes);

                bytes = new byte[DimensionByteStartDate];
                reader.Read(bytes, 0, DimensionByteStartDate);
                dataTot.Add(bytes);

                bytes = new byte[DimensionByteStopDate];
                reader.Read(bytes, 0, DimensionByteStopDate);
                dataTot.Add(bytes);

                bytes = new byte[DimensionByteComment];
                reader.Read(bytes, 0, DimensionByteComment);
                dataTot.Add(bytes);

                bytes = new byte[DimensionByteConfinementIndex];
                reader.Read(bytes, 0, DimensionByteConfinementIndex);
                dataTot.Add(bytes);
                reader.Close();
            }
            catch
            {
                reader.Close();
            }
        }
        else
            reader.Close();

        // The buffers are concatenated in the order they were read: the data, then each footer
        // field.
        int size = 0;
        foreach (byte[] buffer in dataTot)
            size += buffer.Length;

        bytes = new byte[size];

        int position = 0;
        foreach (byte[] buffer in dataTot)
        {
            foreach (byte b in buffer)
            {
                bytes[position] = b;
                position++;
            }
        }

        // FileMode.Create truncates the file. An empty file leaves dataTot empty and is rewritten
        // as empty.
        BinaryWriter writer = new BinaryWriter(File.Open(path, FileMode.Create));

        try
        {
            writer.BaseStream.Seek(0, SeekOrigin.Begin);  // on se positionne en début du fichier
            writer.Write(bytes);
            writer.Close();
        }
        catch
        {
            try
            {
                if (writer != null)
                    writer.Close();
            }
            catch { }
        }
    }
}
