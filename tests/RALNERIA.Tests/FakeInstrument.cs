/*
 * Gives tests a HID device whose open call returns a FakeInstrument stream, so code under test
 * opens and talks to it as it would to a real device through HidSharp. Each Write is recorded and,
 * unless Answer returns null, queues one 64-byte reply for the next Read. A Read waits up to two
 * seconds for a reply and then throws TimeoutException, which is how a missing reply shows up.
 * Feature reports written are recorded; GetFeature leaves the caller's buffer unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using HidSharp;

namespace RALNERIA.Tests
{
    /// <summary>
    /// Plays a RALNERIA32 on the other side of a HidStream: records each report written and
    /// answers it with { report id, 1, command, status, data... }, the data given by Answer; a null
    /// answer sends no reply, and an answer that throws makes the write fail.
    /// </summary>
    class FakeInstrument : HidStream
    {
        /// <summary>
        /// Writes are added under a lock, so a test can inspect this list while another thread is
        /// writing.
        /// </summary>
        public readonly List<byte[]> Written = new List<byte[]>();
        public readonly List<byte[]> Features = new List<byte[]>();
        /// <summary>
        /// The default answer is empty data, so each request gets a reply holding only the header.
        /// </summary>
        public Func<byte[], byte[]> Answer = request => new byte[0];
        /// <summary>
        /// Status is copied into byte 3 of every reply; setting it lets a test answer with a status
        /// other than 0.
        /// </summary>
        public byte Status = 0;
        /// <summary>
        /// Read blocks on this queue until a Write has added a reply; each reply is taken once, in
        /// the order queued.
        /// </summary>
        readonly BlockingCollection<byte[]> replies = new BlockingCollection<byte[]>();

        /// <summary>
        /// The base stream needs its device first, and the device is then pointed back at this
        /// stream so that opening it returns the same instance.
        /// </summary>
        public FakeInstrument() : base(new FakeHidDevice()) { ((FakeHidDevice)Device).Stream = this; }

        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] request = new byte[count];
            Array.Copy(buffer, offset, request, 0, count);
            lock (Written) Written.Add(request);
            // Byte 0 stays 0. For example, a request with command 0x10 in byte 2 gets back {0, 1,
            // 0x10, Status, data...}.
            byte[] reply = new byte[64];
            reply[1] = 1;
            reply[2] = request[2];
            reply[3] = Status;
            byte[] data = Answer(request);
            if (data == null) return;
            // The data is placed from index 4, so at most 60 bytes fit in the 64-byte reply.
            Array.Copy(data, 0, reply, 4, data.Length);
            replies.Add(reply);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // A reply that never arrives surfaces as TimeoutException after 2000 ms instead of
            // blocking the test.
            if (!replies.TryTake(out byte[] reply, 2000)) throw new TimeoutException();
            // When the caller's count is smaller than 64, the reply is cut to fit, and the number
            // of bytes copied is returned.
            Array.Copy(reply, 0, buffer, offset, Math.Min(count, reply.Length));
            return Math.Min(count, reply.Length);
        }

        /// <summary>
        /// Only the count bytes starting at offset are kept, as a new array.
        /// </summary>
        public override void SetFeature(byte[] buffer, int offset, int count) { Features.Add(buffer[offset..(offset + count)]); }
        public override void GetFeature(byte[] buffer, int offset, int count) { }
        public override void Flush() { }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }
    }

    class FakeHidDevice : HidDevice
    {
        public FakeInstrument Stream;
        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => Stream;
        public override int GetMaxInputReportLength() => 64;
        public override int GetMaxOutputReportLength() => 64;
        public override int GetMaxFeatureReportLength() => 64;
        public override string GetFileSystemName() => "fake";
        public override string DevicePath => "fake";
        /// <summary>
        /// The IDs come from Configuration, so a search for the instrument's vendor and product IDs
        /// matches this device.
        /// </summary>
        public override int ProductID => Configuration.PID;
        public override int ReleaseNumberBcd => 0;
        public override int VendorID => Configuration.VID;
    }
}
