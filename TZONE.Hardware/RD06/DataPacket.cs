using System;

namespace TZONE.Hardware.RD06
{
    /// <summary>
    /// One decoded reading : J2Key, Temperature, Humidity
    /// </summary>
    public class DataPacket
    {
        public String J2Key { get; set; }

        public Double? Temperature { get; set; }

        public Int32? Humidity { get; set; }

        // The rules below are shared by the RD06 and TT19 decoders; multi-byte values are big-endian.

        // A BCD hardware ID or IMEI of 8 bytes: the hex digits without the first give 15 digits.
        internal static String ReadBcdId(Byte[] bytes, Int32 index)
        {
            return Convert.ToHexString(bytes, index, 8).Substring(1);
        }

        // 2 bytes : bit 15 no sensor, bit 14 below zero, bits 0-13 hundredths of a degree.
        internal static Double? ReadTemperature(Byte[] bytes, Int32 index)
        {
            Int32 value = (bytes[index] * 256) + bytes[index + 1];
            if ((value & 0x8000) != 0) return null;

            Double degrees = (value & 0x3FFF) / 100.0;
            return (value & 0x4000) != 0 ? -degrees : degrees;
        }

        // 1 byte of percent, 0xFF no sensor.
        internal static Int32? ReadHumidity(Byte[] bytes, Int32 index)
        {
            return bytes[index] == 0xFF ? null : bytes[index];
        }

        // A record whose 2 bytes of temperature are followed by 1 byte of humidity.
        internal static DataPacket Read(String j2Key, Byte[] bytes, Int32 temperatureIndex)
        {
            return new DataPacket
            {
                J2Key = j2Key,
                Temperature = ReadTemperature(bytes, temperatureIndex),
                Humidity = ReadHumidity(bytes, temperatureIndex + 2)
            };
        }
    }
}
