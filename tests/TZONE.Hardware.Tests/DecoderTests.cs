/*
 * Tests the RD06 and TT19 decoders against example packets. Each decoded result is serialized with
 * Newtonsoft.Json and compared as a string, so property order, null fields and number formatting
 * such as 5.0 all count. The packet CRCs are checked before decoding, and PacketLength is tried on
 * two joined packets, a corrupted packet followed by a good one, and a cut-off read.
 */
using System;
using Newtonsoft.Json;
using TZONE.Hardware.RD06.TcpUdp;
using TZONE.Hardware.TT19.TcpUdp;
using Xunit;

namespace TZONE.Hardware.Tests
{
    public class DecoderTests
    {
        // The README's example packets.
        private static readonly Byte[] RD06Packet = Convert.FromHexString("A0002102086543210987654309DA2D09123456784AB83708000000018000FF40ABCDEF0101F43200078646");

        private static readonly Byte[] TT19Packet = Convert.FromHexString("545A002F2424040A01070000086610402700342809010105030D000825337837046000010009AA001737019509DA45000A421F0D0A");

        /// <summary>
        /// Checks bytes start to end-1 against the two bytes at end and end+1; end is exclusive, so
        /// the CRC must directly follow the covered range.
        /// </summary>
        private static Boolean CheckLastTwo(Byte[] bytes, Int32 start, Int32 end)
        {
            return CRC.Check(bytes[start..end], bytes[end..(end + 2)]);
        }

        [Fact]
        public void RD06PacketDecodesSignNoSensorAndHumidityFF()
        {
            var ttp = new TTP();
            Assert.True(CheckLastTwo(RD06Packet, 0, RD06Packet.Length - 2));
            Assert.Equal("{\"J2Key\":\"865432109876543\",\"Temperature\":25.22,\"Humidity\":45}", JsonConvert.SerializeObject(ttp.DecodePackage(RD06Packet)));
            Assert.Equal("[{\"J2Key\":\"00000001\",\"Temperature\":null,\"Humidity\":null}]", JsonConvert.SerializeObject(ttp.DecodePackage_Tag08B(RD06Packet)));
            Assert.Equal("[{\"J2Key\":\"12345678\",\"Temperature\":-27.44,\"Humidity\":55}]", JsonConvert.SerializeObject(ttp.DecodePackage_TAG09(RD06Packet)));
            Assert.Equal("[{\"J2Key\":\"ABCDEF01\",\"Temperature\":5.0,\"Humidity\":50}]", JsonConvert.SerializeObject(ttp.DecodePackage_DTU01(RD06Packet)));
        }

        [Fact]
        public void RD06PacketWithoutTagsGivesNullTag08BAndEmptyLists()
        {
            var bytes = Convert.FromHexString("A0002102086543210987654309DA2D00078646");
            var ttp = new TTP();
            Assert.Null(ttp.DecodePackage_Tag08B(bytes));
            Assert.Empty(ttp.DecodePackage_TAG09(bytes));
            Assert.Empty(ttp.DecodePackage_DTU01(bytes));
        }

        [Fact]
        public void TT19PacketDecodesToTheStateBlock()
        {
            // Starting at 4 skips 54 5A and the length field; ending at Length-4 leaves the CRC
            // and 0D 0A outside the covered range.
            Assert.True(CheckLastTwo(TT19Packet, 4, TT19Packet.Length - 4));
            Assert.Equal("{\"J2Key\":\"866104027003428\",\"Temperature\":25.22,\"Humidity\":69}", JsonConvert.SerializeObject(new DD().DecodePackage(TT19Packet)));
        }

        [Fact]
        public void CrcChecksThePublishedPacketAndRefusesAChangedByte()
        {
            var bytes = Convert.FromHexString("545A002F2424040301070000086610402700342809010105030D000825337837046000010009AA001737019509DA45000A570A0D0A");
            Assert.True(CheckLastTwo(bytes, 4, 49));
            // Flipping one bit inside the covered range must change the computed CRC, so the same
            // check now fails.
            bytes[20] ^= 0x01;
            Assert.False(CheckLastTwo(bytes, 4, 49));
        }

        [Fact]
        public void PacketLengthFindsTheFirstWholePacketOfJoinedOrSplitReads()
        {
            var ttp = new TTP();
            // [..] copies the array, so corrupting badCrc leaves RD06Packet intact for the later
            // asserts.
            var badCrc = RD06Packet[..];
            badCrc[20] ^= 0x01;
            Assert.Equal(RD06Packet.Length, ttp.PacketLength([.. RD06Packet, .. RD06Packet]));
            // The scan finds the good packet's A0 and CRC starting later, so it returns the count
            // of bytes before it, which is the corrupted packet's length.
            Assert.Equal(badCrc.Length, ttp.PacketLength([.. badCrc, .. RD06Packet]));
            Assert.Equal(0, ttp.PacketLength(RD06Packet[..40]));
            Assert.Equal(TT19Packet.Length, new DD().PacketLength([.. TT19Packet, .. TT19Packet]));
            Assert.Equal(0, new DD().PacketLength(TT19Packet[..40]));
        }

        [Fact]
        public void PacketsTooShortToHoldTheReadingGiveNull()
        {
            // 14 bytes is one short of the 15 that DecodePackage needs.
            Assert.Null(new TTP().DecodePackage(RD06Packet[..14]));
            Assert.Null(new DD().DecodePackage(TT19Packet[..46]));
        }
    }
}
