using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the devices on a port of the CAN server: hands every message of the port
    /// to itself and to every registered receiver.
    /// </summary>
    public abstract class MTBCtrlCanPortDevice : MTBCtrlDevice
    {
        private class Receiver
        {
            public MsgOutHandler Answer;
            public MsgOutHandler Other;
        }

        private static readonly Type[] MessageParameters = { typeof(CZCom_MessageType), typeof(short), typeof(short), typeof(short),
                                                             typeof(short), typeof(short), typeof(short), typeof(object) };

        /// <summary>Address of the device's CAN node</summary>
        protected short m_CanNodeAddress;
        /// <summary>Process ID of the device's own commands</summary>
        protected short m_CanProcID;

        private readonly IPort m_CanPort;
        private readonly List<Receiver> m_Receivers = new List<Receiver>();

        /// <summary>
        /// Creates the device on the root's CAN port.
        /// </summary>
        protected MTBCtrlCanPortDevice(MTBCtrlRoot root)
            : base(root)
        {
            m_CanPort = root.CanPort;
            RegisterForMessages(this);
            m_CanPort.MsgOut += OnMsgOut;
        }

        /// <summary>
        /// Port of the CAN server.
        /// </summary>
        public IPort CanPort
        {
            get { return m_CanPort; }
        }

        /// <summary>
        /// Address of the device's CAN node.
        /// </summary>
        public short CanNodeAddress
        {
            get { return m_CanNodeAddress; }
        }

        /// <summary>
        /// Process ID of the device's own commands.
        /// </summary>
        public short CanProcID
        {
            get { return m_CanProcID; }
        }

        /// <summary>
        /// Reads the CAN node address and process ID from the configuration node.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);

            m_CanNodeAddress = (short)MTBCtrlRoot.GetNumberAttribute(node, "CanNodeAddress", 0);
            m_CanProcID = (short)MTBCtrlRoot.GetNumberAttribute(node, "CanProcID", 0);
        }

        /// <summary>
        /// Registers an object for the device's messages: its OnCanMessageReceived gets the answers to the
        /// device's own commands, its OnCanMessageReceivedSync every other message; an object with neither
        /// gets every message in its AnalyseMessage.
        /// </summary>
        public void RegisterForMessages(object receiver)
        {
            MsgOutHandler analyse = FindHandler(receiver, "AnalyseMessage");
            Receiver entry = new Receiver();

            entry.Answer = FindHandler(receiver, "OnCanMessageReceived") ?? analyse;
            entry.Other = FindHandler(receiver, "OnCanMessageReceivedSync") ?? analyse;

            lock (m_Receivers)
                m_Receivers.Add(entry);
        }

        /// <summary>
        /// Adds a component and registers it for the device's messages.
        /// </summary>
        protected internal override void AddComponent(MTBCtrlComponent component)
        {
            base.AddComponent(component);
            RegisterForMessages(component);
        }

        private static MsgOutHandler FindHandler(object receiver, string name)
        {
            for (Type type = receiver.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                                   null, MessageParameters, null);

                if (method != null)
                    return (MsgOutHandler)Delegate.CreateDelegate(typeof(MsgOutHandler), receiver, method);
            }

            return null;
        }

        private void OnMsgOut(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            if (cmdClass == 0x08 && sourceAddr == m_CanNodeAddress && message is byte[] && ((byte[])message).Length > 0)
                RaiseCan29Error(((byte[])message)[0], message);

            Receiver[] receivers;

            lock (m_Receivers)
                receivers = m_Receivers.ToArray();

            foreach (Receiver receiver in receivers)
            {
                MsgOutHandler handler = PID == m_CanProcID ? receiver.Answer : receiver.Other;

                if (handler != null)
                    handler(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
            }
        }
    }
}
