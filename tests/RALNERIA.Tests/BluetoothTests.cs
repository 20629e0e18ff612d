/*
 * Checks the exact frames the BluetoothService send methods write. A PseudoTerminal's port serves
 * as the instrument's Bluetooth serial port, and each frame is read back and compared character
 * for character. xUnit builds a new instance, and so a new terminal, for every test and disposes
 * it afterwards. The expected strings show the framing: a three-digit command, its parameters,
 * then CR LF.
 */
using System;
using System.Collections.Generic;
using RALNERIA.App_Code.service;
using Xunit;

namespace RALNERIA.Tests
{
    public class BluetoothTests : IDisposable
    {
        readonly PseudoTerminal pty = new PseudoTerminal();
        readonly Device device;
        /// <summary>
        /// This fixed moment is a Friday, so its day of week shows in the encoded frames as 05.
        /// </summary>
        static readonly DateTime Friday = new DateTime(2024, 3, 15, 9, 5, 7);

        public BluetoothTests()
        {
            device = new Device { FriendlyName = "CA1510_01", BTHDevice = new BluetoothService.BluetoothDevice { Address = "(00:11:22:AA:BB:CC)", BTHSerialPort = pty.Port } };
        }

        public void Dispose() { pty.Dispose(); }

        void Sent(string expected, bool result)
        {
            // The method must report success. Exactly the expected number of characters is then
            // read, so anything extra stays unread in the terminal.
            Assert.True(result);
            Assert.Equal(expected, pty.Read(expected.Length));
        }

        [Fact]
        public void ConfiguringARecordingSendsNameSamplingUnitsLockDateAndStart()
        {
            // The 058 frames carry three three-digit groups before the data. In the eco frames
            // these groups read as an offset (000, then 006) and a length (006, matching six
            // digits). Here "Test^" is the four letters plus '^', so the length is 005.
            Sent("058001016005Test^\r\n", BluetoothService.SendCommandCampaignName(device, "Test"));
            Sent("058002006003060\r\n", BluetoothService.SendCommandSamplingTime(device, "060"));
            Sent("0580020010011\r\n", BluetoothService.SendCommandUnits(device, "1"));
            Sent("0580020110011\r\n", BluetoothService.SendCommandLockUnlock(device, true));
            // The date is laid out year first: 051, then 24 03 15, the weekday 05, and 09 05 07.
            Sent("05124031505090507\r\n", BluetoothService.SendCommandAppendPRec(device, Friday));
            Sent("052\r\n", BluetoothService.SendCommandStartPRecProcess(device));
        }

        [Fact]
        public void SynchronisingTheClockSendsSecondsFirst()
        {
            // This is the reverse order: 013, then seconds 07, minutes 05, hours 09, weekday 05,
            // and 15 03 24.
            Sent("01307050905150324\r\n", BluetoothService.SendCommandSetDeviceHour(device, Friday));
        }

        [Fact]
        public void EcoTimesGoOutAsHoursMinutesSeconds()
        {
            // The times become hhmmss: 9:05:30 gives 090530 and 22:00 gives 220000.
            Sent("058011000006090530\r\n", BluetoothService.SendCommandSetStartTimeEcoMode(device, new TimeSpan(9, 5, 30)));
            Sent("058011006006220000\r\n", BluetoothService.SendCommandSetStopTimeEcoMode(device, new TimeSpan(22, 0, 0)));
        }

        [Fact]
        public void DownloadAndDeleteSendTheFileName()
        {
            Sent("060\r\n", BluetoothService.SendCommandFileList(device));
            Sent("061PREC.CO2\r\n", BluetoothService.SendCommandFile(device, "PREC.CO2"));
            Sent("064PREC.CO2\r\n", BluetoothService.SendCommandDeleteFile(device, "PREC.CO2"));
        }

        [Fact]
        public void RealTimeAsksTheDisplayAndTheFriendlyNameLengthIsCappedAtEleven()
        {
            Sent("070\r\n", BluetoothService.SendCommandDisplay(device));
            // A name shorter than eleven characters gets '^' appended, and the length counts it:
            // "Aula" gives 005. An eleven-character name is sent as it is, with length 011.
            Sent("058001000005Aula^\r\n", BluetoothService.SendCommandFriendlyName(device, "Aula"));
            Sent("058001000011AulaMagna01\r\n", BluetoothService.SendCommandFriendlyName(device, "AulaMagna01"));
        }

        [Fact]
        public void IsConnectProbesTheLinkAndDisconnectOnlyAsksTheInstrument()
        {
            // IsConnect probes by writing 035 and returns true while the port is open.
            Assert.True(BluetoothService.IsConnect(device));
            Assert.Equal("035\r\n", pty.Read(5));

            // Disconnect only sends 056, and the port stays open until it is closed here.
            BluetoothService.Disconnect(device);
            Assert.Equal("056\r\n", pty.Read(5));
            Assert.True(pty.Port.IsOpen);

            pty.Port.Close();
            Assert.False(BluetoothService.IsConnect(device));
        }

        [Fact]
        public void WithoutBluetoothDiscoveryAnswersAnEmptyList()
        {
            List<Device> found = null;
            BluetoothService.BluetoothDiscovery handler = devices => found = devices;
            // With no radio found, Discovery raises OnDiscoveryComplete with an empty list before
            // it returns, which is why found can be checked straight away. The finally block
            // unsubscribes and closes the service so that this static state does not carry over
            // into other tests.
            BluetoothService.InitializeService();
            BluetoothService.OnDiscoveryComplete += handler;
            try
            {
                BluetoothService.Discovery();
                Assert.NotNull(found);
                Assert.Empty(found);
            }
            finally
            {
                BluetoothService.OnDiscoveryComplete -= handler;
                BluetoothService.CloseService();
            }
        }
    }
}
