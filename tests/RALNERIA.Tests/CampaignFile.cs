using System;
using System.IO;

namespace RALNERIA.Tests
{
    /// <summary>
    /// Writes a .CO2 file laid out as FileCO2 reads it: UInt16 interval, UInt32 origin, unit byte,
    /// spare byte, UInt32 footer offset, then 6-byte readings (CO2, temperature and humidity in hundredths).
    /// </summary>
    static class CampaignFile
    {
        public static readonly DateTime Origin = new DateTime(2024, 1, 2, 3, 4, 5);

        public static string Write(string path, byte unit, int[][] readings, uint? footerOffset = null)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write((ushort)60);
                w.Write((uint)(Origin - new DateTime(1970, 1, 1)).TotalSeconds);
                w.Write(unit);
                w.Write((byte)0);
                w.Write(footerOffset ?? (uint)(12 + readings.Length * 6));
                foreach (int[] r in readings)
                {
                    w.Write((ushort)r[0]);
                    w.Write((short)r[1]);
                    w.Write((ushort)r[2]);
                }
            }
            return path;
        }
    }
}
