using System;

namespace TZONE.Hardware.RD06.TcpUdp
{
    public static class CRC
    {
        /// <summary>
        /// True when the CRC-16/MODBUS of data equals crc, read high byte first.
        /// </summary>
        public static Boolean Check(Byte[] data, Byte[] crc)
        {
            UInt16 value = 0xFFFF;
            foreach (Byte item in data)
            {
                value ^= item;
                for (Int32 bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0 ? (UInt16)((value >> 1) ^ 0xA001) : (UInt16)(value >> 1);
                }
            }

            return value == (crc[0] * 256) + crc[1];
        }
    }
}
