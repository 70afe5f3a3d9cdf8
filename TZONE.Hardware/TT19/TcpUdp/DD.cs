using System;
using TZONE.Hardware.RD06;

namespace TZONE.Hardware.TT19.TcpUdp
{
    /// <summary>
    /// TZ frame : 54 5A, length (2), 24 24, hardware type (2), firmware (4), IMEI (8), RTC (6),
    /// LBS block (2-byte length n, n bytes), state block (length (2), alarm type, terminal information,
    /// GSM signal, GSM state, battery (2), temperature (2), humidity (1), ...), packet index (2), CRC (2), 0D 0A.
    /// </summary>
    public class DD
    {
        private const Int32 LbsIndex = 26;

        /// <summary>
        /// The length of the first packet at the start of bytes: its length field, from 24 24 to the CRC, with the
        /// header, the field itself and 0D 0A; all of bytes when they don't start with 54 5A. 0 while it isn't whole.
        /// </summary>
        public Int32 PacketLength(Byte[] bytes)
        {
            if (bytes.Length >= 2 && (bytes[0] != 0x54 || bytes[1] != 0x5A)) return bytes.Length;
            if (bytes.Length < 4) return 0;

            Int32 length = (bytes[2] * 256) + bytes[3] + 6;
            return bytes.Length >= length ? length : 0;
        }

        /// <summary>
        /// J2Key = IMEI, with the state block's temperature and humidity; null when the packet is too short to hold them.
        /// </summary>
        public DataPacket DecodePackage(Byte[] bytes)
        {
            if (bytes.Length < LbsIndex + 2) return null;

            Int32 stateIndex = LbsIndex + 2 + (bytes[LbsIndex] * 256) + bytes[LbsIndex + 1];
            Int32 temperatureIndex = stateIndex + 8;
            if (bytes.Length < temperatureIndex + 3) return null;

            return DataPacket.Read(DataPacket.ReadBcdId(bytes, 12), bytes, temperatureIndex);
        }
    }
}
