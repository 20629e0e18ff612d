/*
 * Drives USB's command protocol against a FakeInstrument that serves as both the HID device and
 * its stream. Each test sets Answer to compute a reply from the request bytes (null meaning no
 * reply), sends a command and waits for the static event that reports the outcome. It then checks
 * the requests recorded in Written. Requests have the command code at index 2.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using Xunit;

namespace RALNERIA.Tests
{
    public class UsbTests : IDisposable
    {
        readonly FakeInstrument instrument = new FakeInstrument();
        readonly USB.USBDevice device = new USB.USBDevice();
        /// <summary>
        /// The event handlers fill these queues from whichever thread raises the events, and Next
        /// takes from them with a timeout.
        /// </summary>
        readonly BlockingCollection<string> messages = new BlockingCollection<string>();
        readonly BlockingCollection<byte[]> raw = new BlockingCollection<byte[]>();
        readonly BlockingCollection<string> links = new BlockingCollection<string>();

        public UsbTests()
        {
            // The device is given the instrument directly, so commands work without Connect.
            device.HidDevice = instrument.Device;
            device.HidStream = instrument;
            // The events are static, so each test instance subscribes here and unsubscribes in
            // Dispose. The handlers drop events for any other device.
            USB.DataReceived += OnData;
            USB.EPPROMDataReceived += OnEpprom;
            USB.RawDataReceived += OnRaw;
            USB.Connected += OnConnected;
            USB.Disconnected += OnDisconnected;
        }

        public void Dispose()
        {
            USB.DataReceived -= OnData;
            USB.EPPROMDataReceived -= OnEpprom;
            USB.RawDataReceived -= OnRaw;
            USB.Connected -= OnConnected;
            USB.Disconnected -= OnDisconnected;
        }

        void OnData(USB.USBDevice d, USB.USBCommands c, string m) { if (d == device) messages.Add(m); }
        void OnEpprom(USB.USBDevice d, USB.USBCommands c, USB.USBEPPROM e, string m) { if (d == device) messages.Add(e + ":" + m); }
        void OnRaw(USB.USBDevice d, USB.USBCommands c, byte[] m) { if (d == device) raw.Add(m); }
        void OnConnected(USB.USBDevice d) { if (d == device) links.Add("connected"); }
        void OnDisconnected(USB.USBDevice d) { if (d == device) links.Add("disconnected"); }

        /// <summary>
        /// Waits up to 5 s for the next event and fails the test if none arrives.
        /// </summary>
        static T Next<T>(BlockingCollection<T> events)
        {
            Assert.True(events.TryTake(out T e, 5000), "no event");
            return e;
        }

        static byte[] Ascii(string s) { return Encoding.ASCII.GetBytes(s); }

        [Fact]
        public void DownloadingACampaignAsksTheSizeThenPagesOfAtMostTenRecords()
        {
            int next = 0;
            // The 150 in the size reply is the byte count: 150 / 6 = 25 six-byte records, fetched
            // in pages of 10, 10 and 5. The page size is read from r[4]. The running counter makes
            // every byte distinct, so the test also checks the order the pages are joined in.
            instrument.Answer = r => r[2] == 0x54 ? new byte[] { 150, 0, 0, 0 }
                : Enumerable.Range(0, r[4] * 6).Select(i => (byte)next++).ToArray();

            USB.SendCommand(device, USB.USBCommands.Cmd_Get_File, "F.CO2");

            Assert.Equal(Enumerable.Range(0, 150).Select(i => (byte)i), Next(raw));
            Assert.Equal(new byte[] { 0, 1, 0x54, 5, (byte)'F', (byte)'.', (byte)'C', (byte)'O', (byte)'2' }, instrument.Written[0]);
            Assert.Equal(new byte[] { 0, 1, 0x55, 5, 10, (byte)'F', (byte)'.', (byte)'C', (byte)'O', (byte)'2' }, instrument.Written[1]);
            Assert.Equal(new byte[] { 10, 10, 5 }, instrument.Written.Skip(1).Select(w => w[4]));
        }

        [Fact]
        public void AListingOrDownloadThatLosesAReplyDeliversWhatWasRead()
        {
            string longName = new string('L', 60);
            string[] entries = { "A.CO2", longName, null };
            int n = 0;
            // Listing requests advance n. The third gets no reply, and every non-listing request
            // gets an empty reply. The 60-character name checks that long entries are delivered
            // whole.
            instrument.Answer = r => r[2] == 0x53 && entries[n++] == null ? null : r[2] == 0x53 ? Ascii(entries[n - 1]) : new byte[0];
            USB.SendCommand(device, USB.USBCommands.Cmd_Get_FileList);
            Assert.Equal("A.CO2\n" + longName + "\n", Next(messages));

            n = 0;
            // The second listing reply throws IOException instead of returning, and the first name
            // must still be delivered.
            instrument.Answer = r => r[2] != 0x53 ? new byte[0] : n++ == 0 ? Ascii("A.CO2") : throw new System.IO.IOException();
            USB.SendCommand(device, USB.USBCommands.Cmd_Get_FileList);
            Assert.Equal("A.CO2\n", Next(messages));

            int page = 0;
            instrument.Answer = r => r[2] == 0x54 ? new byte[] { 150, 0, 0, 0 }
                : page++ == 1 ? null : Enumerable.Range(0, r[4] * 6).Select(i => (byte)i).ToArray();
            USB.SendCommand(device, USB.USBCommands.Cmd_Get_File, "F.CO2");
            Assert.Equal(Enumerable.Range(0, 60).Select(i => (byte)i), Next(raw));
        }

        [Fact]
        public void AReplyReadByAnotherCommandIsKeptForIt()
        {
            // Only the RTC request (0x0C) goes unanswered, and every other request gets the same
            // reply bytes.
            instrument.Answer = r => r[2] == 0x0C ? null : new byte[] { 0, 5, 1, 2, 2, 0, 4, 8 };
            USB.SendCommand(device, USB.USBCommands.Cmd_Get_RTC);
            System.Threading.Thread.Sleep(100);
            USB.SendCommand(device, USB.USBCommands.Cmd_Get_SSD_Info);
            // The SSD result may come through either message, because its reply can be taken while
            // the RTC command is still waiting.
            Assert.Contains("512:2048", new[] { Next(messages), Next(messages) });
        }

        [Fact]
        public void DeletingMemoryListsTheFilesThenSendsTheNameWithItsLength()
        {
            // "DIREOF" ends the listing. It appears in the message without a trailing newline,
            // after one 0x52 request and three 0x53 requests.
            string[] entries = { "A.CO2", "B.CO2", "DIREOF" };
            int n = 0;
            instrument.Answer = r => r[2] == 0x53 ? Ascii(entries[n++]) : new byte[0];

            USB.SendCommand(device, USB.USBCommands.Cmd_Get_FileList);
            Assert.Equal("A.CO2\nB.CO2\nDIREOF", Next(messages));
            Assert.Equal(new byte[] { 0x52, 0x53, 0x53, 0x53 }, instrument.Written.Select(w => w[2]));

            USB.SendCommand(device, USB.USBCommands.Cmd_Delete_File, "A.CO2");
            Assert.Equal("", Next(messages));
            // The delete request carries the name's length (5) before the name.
            Assert.Equal(new byte[] { 0, 1, 0x51, 5 }.Concat(Ascii("A.CO2")), instrument.Written.Last());
        }

        [Fact]
        public void ConfiguringARecordingWritesNameSamplingUnitAndStartDate()
        {
            // Each set waits for its message before the next is sent, so Written[0..3] follow the
            // call order.
            USB.SendCommand(device, USB.USBCommands.Cmd_Set_EPPROM, USB.USBEPPROM.EPPROM_Campaign_Name, "AB");
            Assert.Equal("EPPROM_Campaign_Name:", Next(messages));
            USB.SendCommand(device, USB.USBCommands.Cmd_Set_EPPROM, USB.USBEPPROM.EPPROM_Sampling_Time, "060");
            Next(messages);
            USB.SendCommand(device, USB.USBCommands.Cmd_Set_EPPROM, USB.USBEPPROM.EPPROM_PRec_Unit, "1");
            Next(messages);
            USB.SendCommand(device, USB.USBCommands.Cmd_Append_PRec, new DateTime(2024, 3, 15, 9, 5, 7));
            Next(messages);

            // The byte before the text is its length. That length includes the '^' appended to the
            // campaign name: "AB^" is 3.
            Assert.Equal(new byte[] { 0, 1, 0x62, 1, 0x10, 3 }.Concat(Ascii("AB^")), instrument.Written[0]);
            Assert.Equal(new byte[] { 0, 1, 0x62, 2, 6, 3 }.Concat(Ascii("060")), instrument.Written[1]);
            Assert.Equal(new byte[] { 0, 1, 0x62, 2, 1, 1, (byte)'1' }, instrument.Written[2]);
            // The date goes out as seconds 7, minutes 5, hours 9, then 5 (DayOfWeek.Friday for
            // that date), day 15, month 3 and two-digit year 24.
            Assert.Equal(new byte[] { 0, 1, 0x5B, 7, 5, 9, 5, 15, 3, 24 }, instrument.Written[3]);
        }

        [Fact]
        public void EcoTimesGoOutAsSixDigitsAndReadBackCutAtTheMarker()
        {
            USB.SendCommand(device, USB.USBCommands.Cmd_Set_EPPROM, USB.USBEPPROM.EPPROM_ECO_Start, new TimeSpan(9, 5, 30));
            Assert.Equal("EPPROM_ECO_Start:", Next(messages));
            // 9:05:30 is sent as the six digits "090530", hours then minutes then seconds.
            Assert.Equal(new byte[] { 0, 1, 0x62, 0x0b, 0, 6 }.Concat(Ascii("090530")), instrument.Written[0]);

            instrument.Answer = r => Ascii("0905^0");
            USB.SendCommand(device, USB.USBCommands.Cmd_Get_EPPROM, USB.USBEPPROM.EPPROM_ECO_Start);
            // The reply is cut at the '^' marker, so "0905^0" reads back as "0905".
            Assert.Equal("EPPROM_ECO_Start:0905", Next(messages));
            Assert.Equal(new byte[] { 0, 1, 0x63, 0x0b, 0, 6 }, instrument.Written[1]);
        }

        [Fact]
        public void TheRealTimeFrameIsTheWholeDisplayReply()
        {
            instrument.Answer = r => new byte[] { 1, 2, 3 };

            USB.SendCommand(device, USB.USBCommands.Cmd_Get_Display);

            byte[] frame = Next(raw);
            // The raw frame starts with 0, 1, 0x64, 0, followed by the reply bytes. The request
            // itself is only three bytes.
            Assert.Equal(new byte[] { 0, 1, 0x64, 0, 1, 2, 3 }, frame.Take(7));
            Assert.Equal(new byte[] { 0, 1, 0x64 }, instrument.Written[0]);
        }

        [Fact]
        public void ConnectingOpensTheStreamAndReadsTheFriendlyName()
        {
            // With no stream set, Connect must open one and store it on the device.
            device.HidStream = null;

            USB.Connect(device);
            Assert.Equal("connected", Next(links));
            Assert.Same(instrument, device.HidStream);
            Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44 }, instrument.Features[0]);

            instrument.Answer = r => Ascii("Aula3^xxxxx");
            // The friendly name is read with a 0x63 request for 11 bytes and cut at the '^'
            // marker.
            Assert.Equal("Aula3", USB.RapidRequest(device));
            Assert.Equal(new byte[] { 0, 1, 0x63, 1, 0, 11 }, instrument.Written[0]);

            USB.Disconnect(device);
            Assert.Equal("disconnected", Next(links));
            Assert.Null(device.HidStream);
            Assert.Equal(new byte[] { 0x00, 0x55, 0x66, 0x77, 0x88 }, instrument.Features[1]);
        }

        [Fact]
        public void AFailedReplyGivesAnEmptyMessage()
        {
            // With Status set to 1 the reply counts as failed, so even a complete date reply gives
            // an empty message.
            instrument.Status = 1;
            instrument.Answer = r => new byte[] { 7, 5, 9, 0, 15, 3, 24 };
            USB.SendCommand(device, USB.USBCommands.Cmd_Get_RTC);
            Assert.Equal("", Next(messages));
        }
    }
}
