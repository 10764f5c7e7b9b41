/*
 * Reads statistics parameters from a CAN29 device and renders them as XML grouped by component.
 * The public ReadStatisticsParameters walks the keys of the names dictionary and calls the private
 * overload twice per key, once for current and once for exchanged parameters. The private overload
 * sends a multi-packet listing request (0x34), then for each listed ID package reads the value and
 * limit (0x31) and the description (0x32). GetComponentInfoXML takes that list and builds one
 * Component element per name and DeviceID pair, with the firmware version cached per CAN address.
 * The device and the names dictionary set at construction are used by every call.
 */
using System;
using System.Collections.Generic;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Api.Can;
using System.Xml;
using System.Resources;


namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Representation of an MTB-Statistics with CAN29 communication.
    /// </summary>
    public class MTBCan29Statistics
    {
        /// <summary>
        /// One statistics record, filled by the private ReadStatisticsParameters and consumed by
        /// GetComponentInfoXML.
        /// </summary>
        public struct StatisticsParameter
        {
            public byte DeviceCanAddress;
            public byte DeviceID;
            public ulong DeviceSerial;
            /// <summary>
            /// True for parameters read with the active flag (written as StatisticsInfoCurrent),
            /// false for exchanged ones.
            /// </summary>
            public bool IsCurrentParameter;
            public byte ParameterID;
            public uint ParameterValue;
            /// <summary>
            /// uint.MaxValue is treated as "no limit" and produces an empty MaxValue element.
            /// </summary>
            public uint ParameterLimit;
            public string ParameterDescription;
        }

        /// <summary>
        /// Common Device with which Statistics device is to be communicate.
        /// </summary>
        private MTBCtrlCan29Device m_StatisticsDevice;

        /// <summary>
        /// List of all Devices have names.
        /// </summary>
        private Dictionary<ushort, string> m_StatisticsDeviceNames;

        /// <summary>
        /// Class Constructor.
        /// </summary>
        /// <param name="statisticsDevice">The Statistics Device.</param>
        /// <param name="statisticsDeviceNames">The Statistics Device Names.</param>
        public MTBCan29Statistics(MTBCtrlCan29Device statisticsDevice, Dictionary<ushort, string> statisticsDeviceNames)
        {            
            m_StatisticsDevice = statisticsDevice;
            // Keys pack the CAN address in the high byte and the device ID in the low byte; only
            // the low byte selects which device is queried.
            m_StatisticsDeviceNames = statisticsDeviceNames;
        }

        /// <summary>
        /// Gets the Component Info as a XML string.
        /// </summary>
        public string GetComponentInfoXML()
        {
            List<StatisticsParameter> StatisticsParameters = ReadStatisticsParameters();
            // With no parameters the result is an empty string rather than an empty Components
            // fragment.
            if (StatisticsParameters == null || StatisticsParameters.Count == 0)
                return String.Empty;

            XmlDocument XmlComps = new XmlDocument();
            XmlComps.LoadXml("<Components></Components>");
            Dictionary<byte, string> FirmwareVersion = new Dictionary<byte, string>();

            XmlNode ComponentNode = null;
            XmlElement XmlElem = null;
            foreach (StatisticsParameter Param in StatisticsParameters)
            {
                // Find component name
                string CompName = String.Empty;
                // The lookup key rebuilds the packed form, e.g. address 0x20 and device ID 0x05
                // give 0x20 * 256 + 0x05 = 0x2005; unknown keys fall back to a hex label.
                if (m_StatisticsDeviceNames.ContainsKey((ushort)(Param.DeviceCanAddress * 256 + Param.DeviceID)))
                    CompName = m_StatisticsDeviceNames[(ushort)(Param.DeviceCanAddress * 256 + Param.DeviceID)];
                else
                    CompName = "(CAN addr.: 0x" + Param.DeviceCanAddress.ToString("X2") + "/DevId: 0x" + Param.DeviceID.ToString("X2") + ")";

                // Find component element in XML
                if ((ComponentNode = XmlComps.SelectSingleNode("/Components/Component[@ComponentName=concat('" + CompName.Replace("'", "', \"'\", '") + "', '') and DeviceID='0x" + Param.DeviceID.ToString("X2") + "']")) == null)
                {
                    // Reached only when no Component has both this name and a DeviceID child with
                    // this hex text; the XPath concat splits apostrophes out of the name so names
                    // containing them still match.
                    XmlElem = XmlComps.CreateElement("Component");
                    XmlElem.SetAttribute("ComponentName", CompName);
                    XmlComps["Components"].AppendChild(XmlElem);
                    ComponentNode = XmlElem;

                    // CAN addess
                    XmlElem = XmlComps.CreateElement("CANAddress");
                    XmlElem.InnerXml = string.Format("0x{0:X2}", Param.DeviceCanAddress);
                    ComponentNode.AppendChild(XmlElem);

                    // Device ID
                    XmlElem = XmlComps.CreateElement("DeviceID");
                    XmlElem.InnerXml = string.Format("0x{0:X2}", Param.DeviceID);
                    ComponentNode.AppendChild(XmlElem);

                    // Firmware version
                    string fv;
                    // Cache keyed by CAN address, so each address's firmware version is read from
                    // the device at most once per call, even when several device IDs share it.
                    if (FirmwareVersion.ContainsKey(Param.DeviceCanAddress))
                        fv = FirmwareVersion[Param.DeviceCanAddress];
                    else
                    {
                        fv = m_StatisticsDevice.ReadApplicationInfoString(Param.DeviceCanAddress, (short)MTBCmdSubNr.CAN_INFO_APP_VERSION);
                        FirmwareVersion.Add(Param.DeviceCanAddress, fv);                       
                    }

                    XmlElem = XmlComps.CreateElement("FirmwareVersion");
                    XmlElem.InnerXml = fv;
                    ComponentNode.AppendChild(XmlElem);
                }

                // Create StatisticsInfo element
                if (Param.IsCurrentParameter)
                {
                    XmlElement StatisticsInfo = XmlComps.CreateElement("StatisticsInfoCurrent");
                    StatisticsInfo.SetAttribute("Description", Param.ParameterDescription);
                    ComponentNode.AppendChild(StatisticsInfo);

                    XmlElem = XmlComps.CreateElement("StatisticsInfoCurrentSerial");
                    XmlElem.InnerXml = Param.DeviceSerial.ToString();
                    StatisticsInfo.AppendChild(XmlElem);

                    XmlElem = XmlComps.CreateElement("StatisticsInfoCurrentValue");
                    XmlElem.InnerXml = Param.ParameterValue.ToString();
                    StatisticsInfo.AppendChild(XmlElem);

                    XmlElem = XmlComps.CreateElement("StatisticsInfoCurrentMaxValue");
                    // A limit of uint.MaxValue leaves the element present but empty.
                    if (Param.ParameterLimit != uint.MaxValue)
                        XmlElem.InnerXml = Param.ParameterLimit.ToString();
                    StatisticsInfo.AppendChild(XmlElem);
                }
                else
                {
                    // Exchanged parameters use the same layout as current ones under different
                    // element names.
                    XmlElement StatisticsInfo = XmlComps.CreateElement("StatisticsInfoExchanged");
                    StatisticsInfo.SetAttribute("Description", Param.ParameterDescription);
                    ComponentNode.AppendChild(StatisticsInfo);

                    XmlElem = XmlComps.CreateElement("StatisticsInfoExchangedSerial");
                    XmlElem.InnerXml = Param.DeviceSerial.ToString();
                    StatisticsInfo.AppendChild(XmlElem);

                    XmlElem = XmlComps.CreateElement("StatisticsInfoExchangedValue");
                    XmlElem.InnerXml = Param.ParameterValue.ToString();
                    StatisticsInfo.AppendChild(XmlElem);

                    XmlElem = XmlComps.CreateElement("StatisticsInfoExchangedMaxValue");                    
                    if (Param.ParameterLimit != uint.MaxValue)
                        XmlElem.InnerXml = Param.ParameterLimit.ToString();
                    StatisticsInfo.AppendChild(XmlElem);
                }
            }

            // Only the children of the root are returned, so the caller gets a sequence of
            // Component elements without a wrapping Components tag.
            return XmlComps["Components"].InnerXml;
        }

        /// <summary>
        /// Read Statistics Parameters.
        /// </summary>
        public List<StatisticsParameter> ReadStatisticsParameters()
        {
            List<StatisticsParameter> StatisticsParameters = new List<StatisticsParameter>();
            List<StatisticsParameter> DeviceParameters;
            foreach (ushort DeviceCanID in m_StatisticsDeviceNames.Keys)
            {
                // Current parameters are requested before exchanged ones, so each device's current
                // entries precede its exchanged entries; a null result just adds nothing.
                if ((DeviceParameters = ReadStatisticsParameters((byte)(DeviceCanID & 0xFF), true)) != null)
                    StatisticsParameters.AddRange(DeviceParameters);

                if ((DeviceParameters = ReadStatisticsParameters((byte)(DeviceCanID & 0xFF), false)) != null)
                    StatisticsParameters.AddRange(DeviceParameters);
            }

            return StatisticsParameters;
        }        

        private List<StatisticsParameter> ReadStatisticsParameters(byte StatisticsDeviceID, bool Active)
        {
            List<StatisticsParameter> Parameters = new List<StatisticsParameter>();
            
            object answer;            
            // Request layout is a leading zero, the device ID, then 1 for active (current) or 0
            // for exchanged parameters.
            byte[] request = new byte[] { 0x00, StatisticsDeviceID, (byte)(Active ? 0x01 : 0x00) };                        
            // All requests go to the statistics device's own node address, whatever high byte the
            // dictionary key holds.
            if (!m_StatisticsDevice.SendReadMultipleCan29Msg(m_StatisticsDevice.CanNodeAddress, 0x10, /* cmdClass:Device */ (short)MTBCmdClass.READ,
                0x60, /* cmdNr: Statistics */ 0x34, request, out answer, m_StatisticsDevice.CanProcID, 0))
            {
                return null;
            }

            object[] answers = (object[])answer;
            // At least two packets are needed because the last one is a terminator and carries no
            // parameter ID.
            if (answers == null || answers.Length <= 1)
                return null;                        

            // Last package must contain two zeros
            byte[] LastPackage = (byte[])answers[answers.Length - 1];
            // The terminator is checked only when it has four or more bytes; a shorter last packet
            // is accepted without checking.
            if (LastPackage.Length >= 4)
            {
                if (LastPackage[2] != 0x00 || LastPackage[3] != 0x00)
                    return null;
            }

            for (int i = 0; i < answers.Length - 1; i++)
            {
                byte[] IDPackage = (byte[])answers[i];                
                // A 26-byte ID package holds the three ID bytes at offsets 0 to 2 and the serial
                // at 18; any other length is read one byte further on, IDs at 1 to 3 and serial at
                // 19.
                if (IDPackage.Length == 26)
                    request = new byte[] { 0x00, IDPackage[0], IDPackage[1], IDPackage[2] };
                else
                    request = new byte[] { 0x00, IDPackage[1], IDPackage[2], IDPackage[3] };

                // A failed per-package read skips that parameter silently instead of failing the
                // whole list.
                if (m_StatisticsDevice.CanPort.SendReadCan29Msg(m_StatisticsDevice.CanNodeAddress, 0x10, /* cmdClass:device */ 0x18, 
                    0x60, /* cmdNr: Statistics */ 0x31, request, out answer, m_StatisticsDevice.CanProcID, 0))
                {
                    byte[] StatInfo = (byte[])answer;
                                        
                    StatisticsParameter Param = new StatisticsParameter();
                    Param.DeviceCanAddress = (byte)m_StatisticsDevice.CanNodeAddress;
                    Param.DeviceID = StatisticsDeviceID;
                    Param.DeviceSerial = (ulong)MTBTool.ConvertCan29Data(IDPackage, (IDPackage.Length == 26 ? 18 : 19), typeof(ulong));
                    Param.IsCurrentParameter = Active;
                    // In the 0x31 answer, byte 2 is the parameter ID, the limit starts at offset 3
                    // and the value at offset 7.
                    Param.ParameterID = StatInfo[2];
                    Param.ParameterValue = MTBTool.ConvertCan29ULong(StatInfo, 7);
                    Param.ParameterLimit = MTBTool.ConvertCan29ULong(StatInfo, 3);

                    // The description is requested by parameter ID; the record is added only when
                    // this read also succeeds, so a failure here drops the parameter.
                    request = new byte[] { 0x00, Param.ParameterID };
                    if (m_StatisticsDevice.CanPort.SendReadCan29Msg(m_StatisticsDevice.CanNodeAddress, 0x10, /* cmdClass:device */ 0x18, 
                        0x60, /* cmdNr: Statistics */ 0x32, request, out answer, m_StatisticsDevice.CanProcID, 0))
                    {
                        Param.ParameterDescription = MTBTool.ConvertCan29String((byte[])answer, 1);
                        Parameters.Add(Param);
                    }
                }
            }

            // An empty list means the listing succeeded but no parameter was fully read, whereas
            // null means the listing request or its terminator failed.
            return Parameters;
        }
    }
}
