using System;
using System.IO;
using System.Diagnostics;

namespace RALNERIA.User_Code
{
    /// <summary>
    /// Classe statica utilzzata per gestire la registrazione di log delle eccezioni
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Numero massimo di linee nel file di log
        /// </summary>
        private const int MaxLineNumber = 300;

        /// <summary>
        /// Metodo per la registrazione di una eccezione su file
        /// </summary>
        /// <param name="ex"></param>
        public static void PendingError(Exception ex)
        {
            // The whole log is read into memory and the file is then rewritten with the new entry
            // at the end. If the file does not exist yet, the read fails silently and the log
            // starts empty.
            string pendingLog = "";

            string tmpLine = "";
            int lineCounter = 0;
            StreamReader fileReader = null;
            try
            {
                fileReader = new StreamReader(Configuration.PathLog);
                while ((tmpLine = fileReader.ReadLine()) != null)
                {
                    #region version 06_03_2014
                    // A newline is added only after non-empty lines, so blank lines from the old
                    // file are not kept.
                    pendingLog += tmpLine + (tmpLine == "" ? "" : "\n");
                    #endregion version 06_03_2014

                    lineCounter++;
                }
            }
            catch
            {
                //se la prima scrittura e non esite file 
            }
            finally
            {
                // The reader must be closed before the writer opens the same path, or the file is
                // still held open.
                if (fileReader != null)
                    fileReader.Close();
            }

            StreamWriter fileStream = null;
            // Any failure while writing is swallowed, so PendingError never throws to its caller.
            try
            {
                //Apre con lo stream il file di log
                fileStream = new StreamWriter(Configuration.PathLog);

                //se il file ha più di MaxLinesNumber linee viene eliminato completamente
                if (lineCounter < MaxLineNumber)
                {
                    // lineCounter also counted blank lines, so the limit can be reached with fewer
                    // than 300 lines written back.
                    string[] array = pendingLog.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < array.Length; i++)
                        fileStream.WriteLine(array[i]);
                }

                //Memorizza la data e l'ora in cui è avvenuta l'eccezione
                fileStream.WriteLine(DateTime.Now.ToString());
                //Messaggio di testo di qullo che ha provocato l'eccezione
                fileStream.WriteLine("Error type: " + ex.Message);
                //Nome della classe in cui stava operando il programma
                fileStream.WriteLine("Class: " + ex.TargetSite.ReflectedType.Name);
                //Nome del metodo di quella classe in cui stava operando il programma
                fileStream.WriteLine("Method: " + ex.TargetSite.Name);
                //Numero di linea del codice
                fileStream.WriteLine("Line: " + new StackTrace(ex, true).GetFrame(0).GetFileLineNumber());
                //Inserisce una linea di '#' per separare le eccezioni sul file di log
                fileStream.WriteLine(new string('#', 200));

                //Chiude lo stream verso il file
                fileStream.Close();
            }
            catch
            {
            }
            finally
            {
                // Closing a second time after the Close above does no harm.
                if (fileStream != null)
                    fileStream.Close();
            }
        }
    }
}
