/*
 * Tests the reader for device statistics on the node at address 0x19. Answer posts the package
 * list for each request (0x15, 0x60, 0x34), chosen by bytes 1 and 2 of the request, with a
 * different frame type on the last package. It also answers value reads (0x18, 0x60, 0x31),
 * description reads (0x18, 0x60, 0x32) and the firmware version read. Statistics builds the reader
 * with a display name for each given device key. The tests check the parameter list, the component
 * XML, and empty results when a package list ends without End.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;
using ZENLELIO.MTB.MicControl;
using static MTBKernelCan29.Tests.CanBench;

namespace MTBKernelCan29.Tests
{
    public class StatisticsTests
    {
        private const string Config =
            "<MTBConfiguration>" +
            "<Device Class='MTBCtrlCan29Device' ID='MTBStand' CanNodeAddress='0x19' CanProcID='0x11' />" +
            "</MTBConfiguration>";

        /// <summary>
        /// The list entry that closes a device's package sequence. The 0x0301 list ends with B(0,
        /// 3, 0, 1) instead, which the tests treat as incomplete.
        /// </summary>
        private static readonly byte[] End = B(0, 1, 0, 0);

        private readonly Dictionary<int, byte[][]> m_Packages = new Dictionary<int, byte[][]>
        {
            { 0x0101, new[] { Package(26, 0x0A, 1234), End } },
            { 0x0100, new[] { Package(27, 0x0B, 99), End } },
            { 0x0201, new[] { Package(26, 0x0C, 7), End } },
            { 0x0200, new[] { End } },
            { 0x0301, new[] { Package(26, 0x0D, 8), B(0, 3, 0, 1) } }
        };

        /// <summary>
        /// Builds a package with the parameter ID at offset 0 for 26 bytes or at offset 1 for 27
        /// bytes. The serial goes in as 8 big-endian bytes, at bytes 18–25 or 19–26, ending exactly
        /// at the package length. Reverse gives big-endian only on little-endian hosts, since
        /// BitConverter follows host byte order.
        /// </summary>
        private static byte[] Package(int length, int parameterID, ulong serial)
        {
            byte[] package = new byte[length];
            int offset = length == 26 ? 0 : 1;

            package[offset] = (byte)parameterID;
            BitConverter.GetBytes(serial).Reverse().ToArray().CopyTo(package, 18 + offset);
            return package;
        }

        private object Answer(Frame f)
        {
            if (f.Is(0x15, 0x60, 0x34))
            {
                // Request bytes 00-01-01 select key 0x0101.
                byte[][] packages = m_Packages[f.Bytes[1] * 256 + f.Bytes[2]];

                for (int i = 0; i < packages.Length; i++)
                    f.Bench.Post(0x19, i == packages.Length - 1 ? 0x09 : 0x05, 0x60, 0x34, 0x11, packages[i].Select(b => (int)b).ToArray());
            }
            else if (f.Is(0x18, 0x60, 0x31))
                return f.Bytes[1] == 0x0B ? B(0, 0, 0x0B, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 3) : B(0, 0, f.Bytes[1], 0, 0, 0x03, 0xE8, 0, 0, 0, 0xFA);
            else if (f.Is(0x18, 0x60, 0x32))
                return Encoding.ASCII.GetBytes(" Parameter " + f.Bytes[1] + "\0");
            else if (f.Is(0x18, 0x02, 7))
                return Encoding.ASCII.GetBytes("2.1\0");

            return null;
        }

        private MTBCan29Statistics Statistics(CanBench bench, params ushort[] devices)
        {
            // The name for device key 0x1901 appears in the XML as "Device 6401" (0x1901 = 6401).
            return new MTBCan29Statistics(bench.Device<MTBCtrlCan29Device>("MTBStand"), devices.ToDictionary(d => d, d => "Device " + d));
        }

        [Fact]
        public void StatisticsListsTheCurrentAndExchangedParameters()
        {
            CanBench bench = new CanBench(Config, Answer);
            // Clears the sent log so the assertions count only the statistics traffic.
            bench.ClearSent();

            List<MTBCan29Statistics.StatisticsParameter> parameters = Statistics(bench, 0x1901, 0x2002).ReadStatisticsParameters();

            Assert.Equal(new[] { "1 True 10 1234 250 1000 Parameter 10", "1 False 11 99 3 4294967295 Parameter 11", "2 True 12 7 250 1000 Parameter 12" },
                         parameters.Select(p => string.Join(" ", p.DeviceID, p.IsCurrentParameter, p.ParameterID, p.DeviceSerial, p.ParameterValue,
                                                                 p.ParameterLimit, p.ParameterDescription)));
            Assert.All(parameters, p => Assert.Equal(0x19, p.DeviceCanAddress));
            // For each device, the current list (low byte 1) is requested before the exchanged
            // list (0).
            Assert.Equal(new[] { "00-01-01", "00-01-00", "00-02-01", "00-02-00" }, bench.SentTo(0x15, 0x60, 0x34).Select(f => BitConverter.ToString(f.Bytes)));
            // Values are read only for parameters from packages with data, so the End-only 0x0200
            // list adds none.
            Assert.Equal(new[] { "00-0A-00-00", "00-0B-00-00", "00-0C-00-00" }, bench.SentTo(0x18, 0x60, 0x31).Select(f => BitConverter.ToString(f.Bytes)));
        }

        [Fact]
        public void StatisticsAsComponentInfoXML()
        {
            CanBench bench = new CanBench(Config, Answer);
            bench.ClearSent();

            string xml = Statistics(bench, 0x1901, 0x2002).GetComponentInfoXML();

            // Device 2 has no named entry and is labelled by address and ID. The limit of
            // 4294967295 for the exchanged parameter is written as an empty MaxValue element.
            Assert.Equal(
                "<Component ComponentName=\"Device 6401\"><CANAddress>0x19</CANAddress><DeviceID>0x01</DeviceID><FirmwareVersion>2.1</FirmwareVersion>" +
                "<StatisticsInfoCurrent Description=\"Parameter 10\"><StatisticsInfoCurrentSerial>1234</StatisticsInfoCurrentSerial>" +
                "<StatisticsInfoCurrentValue>250</StatisticsInfoCurrentValue><StatisticsInfoCurrentMaxValue>1000</StatisticsInfoCurrentMaxValue></StatisticsInfoCurrent>" +
                "<StatisticsInfoExchanged Description=\"Parameter 11\"><StatisticsInfoExchangedSerial>99</StatisticsInfoExchangedSerial>" +
                "<StatisticsInfoExchangedValue>3</StatisticsInfoExchangedValue><StatisticsInfoExchangedMaxValue /></StatisticsInfoExchanged></Component>" +
                "<Component ComponentName=\"(CAN addr.: 0x19/DevId: 0x02)\"><CANAddress>0x19</CANAddress><DeviceID>0x02</DeviceID><FirmwareVersion>2.1</FirmwareVersion>" +
                "<StatisticsInfoCurrent Description=\"Parameter 12\"><StatisticsInfoCurrentSerial>7</StatisticsInfoCurrentSerial>" +
                "<StatisticsInfoCurrentValue>250</StatisticsInfoCurrentValue><StatisticsInfoCurrentMaxValue>1000</StatisticsInfoCurrentMaxValue></StatisticsInfoCurrent></Component>",
                xml);
            // The firmware version is read once although two devices on address 0x19 are listed.
            Assert.Single(bench.SentTo(0x18, 0x02, 7));
        }

        [Fact]
        public void StatisticsWithoutCompleteAnswersAreEmpty()
        {
            CanBench bench = new CanBench(Config, Answer);
            // Added so that a request for device 3's exchanged list finds an entry. The incomplete
            // 0x0301 list already makes the results empty, with no value reads sent.
            m_Packages[0x0300] = new[] { End };

            Assert.Empty(Statistics(bench, 0x1903).ReadStatisticsParameters());
            Assert.Equal(string.Empty, Statistics(bench, 0x1903).GetComponentInfoXML());
            Assert.Empty(bench.SentTo(0x18, 0x60, 0x31));
        }
    }
}
