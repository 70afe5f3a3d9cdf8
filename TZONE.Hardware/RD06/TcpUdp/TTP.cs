using System;
using System.Collections.Generic;

namespace TZONE.Hardware.RD06.TcpUdp
{
    /// <summary>
    /// RD06 frame : A0, version (2), command (1), hardware ID (8), device temperature (2), device humidity (1),
    /// tag records of 8 bytes, serial (2), CRC (2).
    /// </summary>
    public class TTP
    {
        private const Int32 TagsIndex = 15;

        private const Int32 TagLength = 8;

        private const Int32 MinimumLength = 8;

        /// <summary>
        /// The device's own reading, J2Key = hardware ID; null when the packet is too short to hold it.
        /// </summary>
        public DataPacket DecodePackage(Byte[] bytes)
        {
            if (bytes.Length < TagsIndex) return null;

            return DataPacket.Read(DataPacket.ReadBcdId(bytes, 4), bytes, 12);
        }

        /// <summary>
        /// The length of the first packet at the start of bytes, which holds no length of its own: all of bytes when
        /// they are one packet, else up to the first CRC that checks, from an A0 on, over at least A0, version,
        /// command, serial and CRC; where that packet starts later, the bytes before it. 0 while no packet is whole.
        /// </summary>
        public Int32 PacketLength(Byte[] bytes)
        {
            if (bytes.Length >= MinimumLength && bytes[0] == 0xa0 && CRC.Check(bytes[..^2], bytes[^2..])) return bytes.Length;

            for (Int32 end = MinimumLength; end <= bytes.Length; end++)
            {
                for (Int32 start = 0; start <= end - MinimumLength; start++)
                {
                    if (bytes[start] == 0xa0 && CRC.Check(bytes[start..(end - 2)], bytes[(end - 2)..end])) return start > 0 ? start : end;
                }
            }

            return bytes.Length > 0 && bytes[0] != 0xa0 ? bytes.Length : 0;
        }

        /// <summary>
        /// The Tag08B records; null when there is none.
        /// </summary>
        public List<DataPacket> DecodePackage_Tag08B(Byte[] bytes)
        {
            var tags = DecodeTags(bytes, 0x08);
            return tags.Count > 0 ? tags : null;
        }

        public List<DataPacket> DecodePackage_TAG09(Byte[] bytes)
        {
            return DecodeTags(bytes, 0x09);
        }

        public List<DataPacket> DecodePackage_DTU01(Byte[] bytes)
        {
            return DecodeTags(bytes, 0x40);
        }

        // Tag record : type (1), tag ID (4, as upper-case hex), temperature (2), humidity (1), up to the serial.
        private List<DataPacket> DecodeTags(Byte[] bytes, Byte type)
        {
            var tags = new List<DataPacket>();
            for (Int32 index = TagsIndex; index + TagLength <= bytes.Length - 4; index += TagLength)
            {
                if (bytes[index] == type)
                {
                    tags.Add(DataPacket.Read(Convert.ToHexString(bytes, index + 1, 4), bytes, index + 5));
                }
            }

            return tags;
        }
    }
}
