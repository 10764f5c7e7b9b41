// Stand-in for the CAN server (the CZCANSRV COM server) and the microscope's CAN nodes behind it.
// It is not the real server: it carries no bus and no timing. Each message sent is handed to Node,
// a delegate set by the host (a test, the example), whose return value is the node's answer;
// a node that answers later or reports events calls Post. Without a Node nothing answers.
using System;

namespace CZCANSRVLib
{
    /// <summary>
    /// Kinds of CAN29 messages. The port carries one kind of message: every name is the same value.
    /// </summary>
    public enum CZCom_MessageType
    {
        CZCom_MsgResponce = 0,
        msgtREQ = 0,
        msgtRES = 0,
        ecztoDataInfo = 0,
        MSG_SPONTANEOUS = 0,
        CZCom_MessageType_Reply = 0,
        czmsUnrequestedAnswer = 0,
        CZMT_Write = 0,
        CZCom_Ans_Ok = 0,
        Com_Info = 0
    }

    /// <summary>
    /// Constants of the CAN server.
    /// </summary>
    public static class CZCom_Constants
    {
        /// <summary>Address passed where every other caller passes the PC's address.</summary>
        public const short CZCom_Const_AllNodes = 0x10;
    }

    /// <summary>
    /// Handler of the messages a node sends.
    /// </summary>
    public delegate void MsgOutHandler(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass,
                                       short cmdNr, short cmdSubNr, short PID, object message);

    /// <summary>
    /// A node behind the port: gets every message sent and returns its answer (null: no answer).
    /// </summary>
    public delegate object NodeHandler(short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr,
                                       short PID, object data);

    /// <summary>
    /// Port of the CAN server.
    /// </summary>
    public interface IPort
    {
        /// <summary>Raised for every message a node sends.</summary>
        event MsgOutHandler MsgOut;

        /// <summary>Sends a message without waiting for an answer.</summary>
        bool SendMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr,
                         short cmdSubNr, short PID, object data);

        /// <summary>Sends a message and waits for its answer.</summary>
        bool SendReadCan29Msg(short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr,
                              object data, out object answer, short PID, int timeout);

        /// <summary>Sends a raw message [dest, source, class, nr, sub, data...] and waits for its answer.</summary>
        bool SendReadCan29(byte[] message, out object answer, short PID, int timeout);

        /// <summary>Sends a raw message [dest, source, class, nr, sub, data...].</summary>
        bool Send(byte[] message, short PID);
    }

    /// <summary>
    /// The stand-in port: hands each message to Node and raises MsgOut for what is posted.
    /// </summary>
    public class Port : IPort
    {
        /// <summary>The node(s) behind the port.</summary>
        public NodeHandler Node;

        /// <summary>Raised for every message a node sends.</summary>
        public event MsgOutHandler MsgOut;

        /// <summary>A node sends a message.</summary>
        public void Post(short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object data)
        {
            MsgOutHandler handler = MsgOut;

            if (handler != null)
                handler(CZCom_MessageType.CZCom_MsgResponce, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, data ?? DBNull.Value);
        }

        /// <summary>Sends a message without waiting for an answer.</summary>
        public bool SendMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr,
                                short cmdSubNr, short PID, object data)
        {
            Deliver(destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, data);
            return true;
        }

        /// <summary>Sends a message and waits for its answer.</summary>
        public bool SendReadCan29Msg(short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr,
                                     object data, out object answer, short PID, int timeout)
        {
            answer = Deliver(destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, data);
            return answer != null;
        }

        /// <summary>Sends a raw message [dest, source, class, nr, sub, data...] and waits for its answer.</summary>
        public bool SendReadCan29(byte[] message, out object answer, short PID, int timeout)
        {
            answer = DeliverRaw(message, PID);
            return answer != null;
        }

        /// <summary>Sends a raw message [dest, source, class, nr, sub, data...].</summary>
        public bool Send(byte[] message, short PID)
        {
            DeliverRaw(message, PID);
            return true;
        }

        private object DeliverRaw(byte[] message, short PID)
        {
            if (message.Length < 5)
                throw new ArgumentException("A CAN29 message has at least 5 bytes.", "message");

            byte[] data = new byte[message.Length - 5];
            Array.Copy(message, 5, data, 0, data.Length);

            return Deliver(message[0], message[1], message[2], message[3], message[4], PID, data);
        }

        private object Deliver(short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object data)
        {
            NodeHandler node = Node;

            if (node == null)
                return null;

            bool empty = data == null || (data is byte[] && ((byte[])data).Length == 0) || (data is string && ((string)data).Length == 0);

            return node(destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, empty ? DBNull.Value : data);
        }
    }
}
