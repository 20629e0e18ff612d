/*
 * Checks that the export path, save path and language round-trip through the settings file, and
 * that Log.PendingError appends an exception entry to the log.
 */
using System;
using System.IO;
using RALNERIA.User_Code;
using Xunit;

namespace RALNERIA.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void PathsAndLanguageRoundTripThroughTheSettingsFileCreatedWhenMissing()
        {
            // Deleting the file first means the setters must create it.
            File.Delete(Configuration.PathSettings);

            Xml.SetExportationPath("/tmp/esportazioni");
            Xml.SetSavePath("/tmp/campagne");
            LanguageManager.Save("de");

            Assert.Equal("/tmp/esportazioni", Xml.GetExportationPath());
            Assert.Equal("/tmp/campagne", Xml.GetSavePath());
            Assert.Equal("de", LanguageManager.GetLanguage());
        }

        [Fact]
        public void PendingErrorAppendsTheExceptionToTheLog()
        {
            // A prior line is seeded so the test can tell an append from an overwrite.
            File.WriteAllText(Configuration.PathLog, "voce precedente\n");
            try
            {
                throw new InvalidOperationException("porta chiusa");
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }

            string log = File.ReadAllText(Configuration.PathLog);
            Assert.StartsWith("voce precedente", log);
            Assert.Contains("Error type: porta chiusa", log);
            // The exception is thrown inside this test method, so the log must name it.
            Assert.Contains("Method: " + nameof(PendingErrorAppendsTheExceptionToTheLog), log);
        }
    }
}
