/*
 * Tests FileCO2 against campaign files built by CampaignFile.Write. They cover reading
 * measurements in the file's temperature unit and within a date range, deriving campaign info for
 * a file without a footer, and reading a written footer back. They also check what CheckFile
 * reports for an empty file or an offset past the end. The assembly attribute makes test classes
 * across the whole assembly run one at a time instead of in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALNERIA.Tests
{
    public class FileCO2Tests
    {
        /// <summary>
        /// Each row becomes one reading, and the assertions show how the fields map: CO2 is taken
        /// as is, while temperature and humidity are hundredths. So row 0 gives 420, 21.5 and 45.3,
        /// and the -150 in row 2 gives -1.5.
        /// </summary>
        static readonly int[][] Readings = { new[] { 420, 2150, 4530 }, new[] { 650, 2200, 4600 }, new[] { 980, -150, 5000 } };

        [Fact]
        public void OpeningACampaignReadsEachReadingWithItsDateInTheFileUnit()
        {
            string path = CampaignFile.Write(Path.GetTempFileName(), 0, Readings);
            List<Measurement> celsius = FileCO2.GetMeasurements(path);

            Assert.Equal(3, celsius.Count);
            // The third reading is dated Origin plus 120 s, so readings are expected 60 s apart
            // starting at Origin.
            Assert.Equal(CampaignFile.Origin.AddSeconds(120), celsius[2].Date);
            Assert.Equal(650, celsius[1].CO2);
            Assert.Equal(21.5, celsius[0].Temperature);
            Assert.Equal(-1.5, celsius[2].Temperature);
            Assert.Equal(45.3, celsius[0].Humidity);
            Assert.Equal("C", celsius[0].Unit);

            // Rewriting the same path with unit 1 must give Fahrenheit values: 21.5 °C × 9/5 + 32
            // = 70.7.
            List<Measurement> fahrenheit = FileCO2.GetMeasurements(CampaignFile.Write(path, 1, Readings));
            Assert.Equal("F", fahrenheit[0].Unit);
            Assert.Equal(70.7, fahrenheit[0].Temperature);

            // Both bounds are inclusive. The readings at 60 s and 120 s (CO2 650 and 980) are
            // returned, and the reading at 0 s is left out.
            List<Measurement> range = FileCO2.GetMeasurements(path, CampaignFile.Origin.AddSeconds(60), CampaignFile.Origin.AddSeconds(120));
            Assert.Equal(new[] { 650, 980 }, range.ConvertAll(m => m.CO2));
        }

        /// <summary>
        /// Runs once with offset 0 and once with no offset. Both cases must be handled as a file
        /// that has no footer.
        /// </summary>
        [Theory]
        [InlineData(0u)]
        [InlineData(null)]
        public void ADownloadedFileWithoutFooterGetsOneFromItsNameAndReadings(uint? offset)
        {
            // The campaign name is expected to come from the text after the double underscore,
            // without the extension. The file is written in the working directory, so it is
            // deleted at the end.
            string path = CampaignFile.Write("PREC_2024-01-02_03-04-05__Aula 3.CO2", 0, Readings, offset);

            // The result of CheckFile is not asserted. GetCampaignInfo afterwards must report
            // start and stop dates equal to the first and last reading dates.
            FileCO2.CheckFile(path);
            FileCO2.CampaignInfo info = FileCO2.GetCampaignInfo(path);

            Assert.Equal("Aula 3", info.CampaignName);
            Assert.Equal(CampaignFile.Origin, info.StartDate);
            Assert.Equal(CampaignFile.Origin.AddSeconds(120), info.StopDate);
            Assert.Equal("", info.Operator);
            Assert.Empty(info.Periods);
            // Deriving the footer must leave all three readings readable.
            Assert.Equal(3, FileCO2.GetMeasurements(path).Count);
            File.Delete(path);
        }

        [Fact]
        public void SavedNotesAndPeriodsReadBackAndAShorterListLeavesNoOldPeriod()
        {
            string path = CampaignFile.Write(Path.GetTempFileName(), 0, Readings);
            DateTime[] first = { CampaignFile.Origin, CampaignFile.Origin.AddSeconds(60) };
            DateTime[] second = { CampaignFile.Origin.AddSeconds(60), CampaignFile.Origin.AddSeconds(120) };
            FileCO2.CampaignInfo campaign = new FileCO2.CampaignInfo
            {
                CampaignName = "Scuola", Operator = "Rossi", Place = "Aula 3", Comment = "Finestre chiuse",
                StartDate = CampaignFile.Origin, StopDate = CampaignFile.Origin.AddSeconds(120), ConfinementIndex = true,
                Periods = new List<DateTime[]> { first, second }
            };

            // The footer is read back straight from the file, so every field, including both
            // periods, must survive the write.
            FileCO2.CreateFooter(path, campaign);
            FileCO2.CampaignInfo read = FileCO2.GetCampaignInfo(path);

            Assert.Equal(("Scuola", "Rossi", "Aula 3", "Finestre chiuse"), (read.CampaignName, read.Operator, read.Place, read.Comment));
            Assert.Equal((campaign.StartDate, campaign.StopDate), (read.StartDate, read.StopDate));
            Assert.True(read.ConfinementIndex);
            Assert.Equal(new[] { first, second }, read.Periods);

            campaign.Periods = new List<DateTime[]> { second };
            // Rewriting with one period must replace the earlier list, not leave the old second
            // entry behind, and the measurements stay intact.
            FileCO2.CreateFooter(path, campaign);
            Assert.Equal(new[] { second }, FileCO2.GetCampaignInfo(path).Periods);
            Assert.Equal(3, FileCO2.GetMeasurements(path).Count);
        }

        [Fact]
        public void AnEmptyFileIsAProblemAndAnOffsetPastTheEndIsAWrongFile()
        {
            string empty = Path.GetTempFileName();
            Assert.Equal(FileCO2.ChekResult.Problem, FileCO2.CheckFile(empty));

            string wrong = CampaignFile.Write(Path.GetTempFileName(), 0, Readings, 5000);
            Assert.Equal(FileCO2.ChekResult.WrongFile, FileCO2.CheckFile(wrong));
            // The length is checked after CheckFile has rejected the file, so the file must still
            // be this size afterwards.
            Assert.Equal(12 + 18, new FileInfo(wrong).Length);
        }
    }
}
