/*
 * Implements a CAN29 device node: descriptor reads and writes, info strings, raw hex messaging,
 * and collection of multi-part answers. Descriptor writes are bracketed by a write session.
 * BeginWriteSessionCmd locks the node's descriptor and EndWriteSessionCmd sends the unlock that
 * asks the node to store changes, with m_DescriptorLocked carrying that state between the two
 * calls. SendReadMultipleCan29Msg arms m_MultipleAnswersCmd, and AnalyseMessage, fed by both
 * receive callbacks, gathers matching responses until an ERROR-class reply releases the waiting
 * caller. Info getters cache nonempty results in base-class fields.
 */
using System;
using System.Xml;
using System.Text;
using System.Threading;
using System.Collections;
using System.Reflection;

using log4net;

using CZCANSRVLib;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Api.Can;

namespace ZENLELIO.MTB.MicControl
{
  public class MTBCtrlCan29Device : MTBCtrlCanPortDevice
  {
    /// <summary>
    /// Identifies which command/sub-command pair multi-answer collection is waiting for.
    /// short.MaxValue in either field means nothing is armed.
    /// </summary>
    private class Can29MsgID
    {
      public short CmdNr;
      public short CmdSubNr;

      public Can29MsgID() { CmdNr = CmdSubNr = short.MaxValue; }
      public Can29MsgID(short cmdNr, short cmdSubNr) { CmdNr = cmdNr; CmdSubNr = cmdSubNr; }

      public void  Set(short cmdNr, short cmdSubNr) { CmdNr = cmdNr; CmdSubNr = cmdSubNr; }
      public void Reset() { CmdNr = CmdSubNr = short.MaxValue; }

      /// <summary>
      /// Both parts must be set. A pair with only one field at short.MaxValue still counts as
      /// undefined.
      /// </summary>
      public bool IsDefined { get { return (CmdNr != short.MaxValue) && (CmdSubNr != short.MaxValue); } }
    }

    /// <summary>
    /// Armed only for the duration of a SendReadMultipleCan29Msg call. AnalyseMessage ignores all
    /// traffic while it is undefined.
    /// </summary>
    private Can29MsgID     m_MultipleAnswersCmd;
    /// <summary>
    /// Collects the reply objects in arrival order, including the final ERROR-class reply.
    /// </summary>
    private ArrayList      m_MultipleAnswers;
    /// <summary>
    /// Signalled by AnalyseMessage when the ERROR-class reply arrives, which releases the waiting
    /// sender.
    /// </summary>
    private AutoResetEvent m_SyncMultipleAnswers;

    /// <summary>
    /// Node address used for BIOS info queries. It is copied from m_CanNodeAddress in InitFromXML,
    /// and derived classes may change it.
    /// </summary>
    protected int m_CanBIOSNodeAddress;
    /// <summary>
    /// True between a successful lock and the next UpdateDescriptor. LockDescriptor uses it to skip
    /// redundant lock requests.
    /// </summary>
    private bool  m_DescriptorLocked;

    public MTBCtrlCan29Device(MTBCtrlRoot root) : base(root)
    {
      m_MultipleAnswersCmd = new Can29MsgID();
      m_MultipleAnswers = new ArrayList();
      m_SyncMultipleAnswers = new AutoResetEvent(false);
    }


    /// <summary>
    /// A message is kept only if it is a response addressed to 0x10, it comes from this node, and
    /// it echoes the armed command and sub-command. PARAMETER-class replies are appended. An
    /// ERROR-class reply is appended and also ends the sequence. Other classes are dropped.
    /// </summary>
    protected virtual void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr,
                                          short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
    {
      if(!m_MultipleAnswersCmd.IsDefined)
        return;

      if(msgType != CZCom_MessageType.CZCom_MsgResponce || destAddr != 0x10 || sourceAddr != m_CanNodeAddress
          || cmdNr != m_MultipleAnswersCmd.CmdNr || cmdSubNr != m_MultipleAnswersCmd.CmdSubNr)
        return;

      switch(cmdClass)
      {
        case (short)MTBCmdClass.PARAMETER:
          m_MultipleAnswers.Add(message);
          break;

        case (short)MTBCmdClass.ERROR:
          m_MultipleAnswers.Add(message);
          m_SyncMultipleAnswers.Set();
          break;
      }
    }

    protected virtual void OnCanMessageReceived(CZCom_MessageType msgType, short destAddr, short sourceAddr,
                                                short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
    {
      AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
    }

    protected virtual void OnCanMessageReceivedSync(CZCom_MessageType msgType, short destAddr, short sourceAddr,
                                                    short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
    {
      AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
    }

    /// <summary>
    /// Only READ-class requests are accepted; any other class returns false before anything is
    /// sent. The filter is armed and the list cleared before sending, so a quick reply is not lost
    /// and earlier replies do not count. On success readData becomes an object[] of all collected
    /// replies. On every failure it stays equal to the data passed in.
    /// </summary>
    public bool SendReadMultipleCan29Msg(short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr,
                                         object data, out object readData, short PID, int timeOut = 0)
    {
      readData = data;

      if(cmdClass != (short)MTBCmdClass.READ)
        return false;

      m_MultipleAnswersCmd.Set(cmdNr, cmdSubNr);

      m_SyncMultipleAnswers.Reset();
      m_MultipleAnswers.Clear();

      if(!CanPort.SendMessage(CZCom_MessageType.CZCom_MsgResponce, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, data))
        return false;

      // A timeOut of 0 means the default wait of 20000 ms.
      bool ret = m_SyncMultipleAnswers.WaitOne(timeOut == 0 ? 20000 : timeOut, false);

      // Collection is disarmed before the result is checked, so late replies after a timeout are
      // not appended.
      m_MultipleAnswersCmd.Reset();

      if(!ret)
      {
        log.ErrorFormat("Timeout on waiting for multiple command answer from address 0x{0:X2}", destAddr);
        return false;
      }

      readData = m_MultipleAnswers.ToArray();

      return true;
    }

    /// <summary>
    /// Sends a PORT_INFO read with class 0x02 to the given node and decodes the reply bytes as a
    /// string. It returns an empty string when the read fails.
    /// </summary>
    public string ReadApplicationInfoString(short canNodeAddress, short subNumber)
    {
      object ret;

      if(!CanPort.SendReadCan29Msg(canNodeAddress, 0x10, (short)MTBCmdCode.PORT_INFO, 0x02, subNumber, "", out ret, CanProcID, 0))
        return string.Empty;

      return (MTBTool.ByteArrayToString((byte[])ret));
    }

    /// <summary>
    /// Returns true immediately if the descriptor is already in the requested state, without
    /// sending anything. Otherwise it sends 1 (lock) or 0 (unlock). The state changes only if the
    /// node echoes the same byte back. Example: lock requested and reply [1] sets the state to
    /// locked and returns true. Reply [0] or a null reply leaves it unlocked and returns false.
    /// </summary>
    protected bool LockDescriptor(bool bLock)
    {
      if(m_DescriptorLocked == bLock)
        return true;

      byte[] data = new byte[1] {(byte)(bLock ? 1 : 0)};

      try
      {
        object ds;

        // 0x19/0x15/0x20: Lock the descriptor of node CanNodeAddress
        if(!CanPort.SendReadCan29Msg(CanNodeAddress, 0x10, (short)MTBCmdCode.PORT_CAXISDESCRLOCK, 0x15, (short)MTBCmdSubNr.CAN_DESCR_LOCK, data, out ds, CanProcID, 0))
        { // don´t lock-failure
          // A failed send or an exception records the opposite of the request, so the method
          // returns false.
          m_DescriptorLocked = ! bLock;
          return false;
        }

        if(ds != null)
        {
          if(((byte[])ds)[0] == (byte)(bLock ? 1 : 0))
            m_DescriptorLocked = bLock;
        }
      }
      catch
      {
        m_DescriptorLocked = ! bLock;
      }

      return m_DescriptorLocked == bLock;
    }

    /// <summary>
    /// Only acts inside a locked session. Otherwise it returns false without bus traffic.
    /// </summary>
    protected bool UpdateDescriptor()
    {
      if(!m_DescriptorLocked)
        return false;

      try
      {
        object ret;

        // Node has to save the changes in permanant storage ; 0x19/0x15/0x1f
        CanPort.SendReadCan29Msg(CanNodeAddress, 0x10, (short)MTBCmdCode.PORT_CAXISDESCRLOCK, 0x15, (short)MTBCmdSubNr.CAN_DESCR_UNLOCK, null, out ret, CanProcID, 0);
        // if unlock failed the client has to reset the node
      }
      catch {}

      // Cleared unconditionally, so the next write session always sends a fresh lock request.
      m_DescriptorLocked = false;
      return true;
    }

    /// <summary>
    /// Read Descriptor
    /// </summary>
    public object ReadDescriptorCmd(bool permanent, ushort blockID, ushort entryID, Type type, params bool[] getTypeFromEntry)
    {
      object ret = TryReadDescriptorCmd(permanent, blockID, entryID, type, getTypeFromEntry);

      if(ret is Exception)
        throw (Exception)ret;

      return ret;
    }

    /// <summary>
    /// Read a descriptor value from a can29 device
    /// </summary>
    /// <param name="permanent">Flag for permanent (flash) or temporary (fast) storage</param>
    /// <param name="blockID">Block ID</param>
    /// <param name="entryID">Entry ID</param>
    public override object ReadDescriptorCmd(bool permanent, ushort blockID, ushort entryID)
    {
      // Passes a null type with getTypeFromEntry true, so the node's own type byte decides the
      // conversion.
      object ret = TryReadDescriptorCmd(permanent, blockID, entryID, null, true);

      if(ret is Exception)
        throw (Exception)ret;

      return ret;
    }
    
    public object TryReadDescriptorCmd(bool permanent, ushort blockID, ushort entryID, Type type, params bool[] getTypeFromEntry)
    {
      // Uses avoidException false, so failures come back as an MTBException object instead of
      // null.
      return TryReadDescriptorCmd(false, permanent, blockID, entryID, type, getTypeFromEntry);
    }
    
    /// <summary>
    /// Read a descriptor value from a can29 device
    /// </summary>
    /// <param name="permanent">Flag for permanent (flash) or temporary (fast) storage</param>
    /// <param name="blockID">Block ID</param>
    /// <param name="entryID">Entry ID</param>
    /// <param name="type">Requested descriptor type. If null the raw data is returned.</param>
    /// <param name="getTypeFromEntry">Returns type information from can29.</param>
    /// <param name="avoidException">If true null is returned if reading or type conversion fails</param>
    /// <returns>Descriptor value as object or Exception if failed</returns>
    public object TryReadDescriptorCmd(bool avoidException, bool permanent, ushort blockID, ushort entryID, Type type, params bool[] getTypeFromEntry)
    {
      object returnData = null;

      byte[] data = MTBTool.ConvertCan29Data(blockID, (byte)entryID);
        
      bool lSuccess = CanPort.SendReadCan29Msg(CanNodeAddress, 0x10, (short)MTBCmdCode.PORT_CAXISDESCR, (short)MTBCmdClass.READ, (short)(permanent ? MTBCmdSubNr.CAN_DESCR_READ_PERMANENT : MTBCmdSubNr.CAN_DESCR_READ_TEMPORARY), data, out returnData, CanProcID, 0);

      byte[] retData = (byte[])returnData;

      if(!lSuccess || MTBTool.ConvertCan29UShort(retData, 0) != blockID || retData[2] != entryID || retData[3] == 0)
      { // descriptor not defined or failed descriptor read

        if(avoidException)
          return null;

        return new MTBException(MTBResource.Instance.GetResString("errDescriptor"), (MTBExceptionCode)MTBResource.XException.errDescriptor,
                                blockID.ToString("X"), entryID.ToString("X"), CanNodeAddress.ToString("X"), this.Name);
      }

      // The type byte from the node replaces the type argument only when the first flag is true.
      // Description (0x1F) and unknown codes are errors.
      if(getTypeFromEntry.Length > 0 && getTypeFromEntry[0])
      { // descriptor type is defined from node (32-8)
        switch(retData[3])
        {
          case (byte)MTBCan29Descriptor.DescriptorDataType.StringD:
            type = typeof(System.String);
            break;

          case (byte)MTBCan29Descriptor.DescriptorDataType.SByteD:
            type = typeof(System.SByte);
            break;

          case (byte)MTBCan29Descriptor.DescriptorDataType.UByteD:
            type = typeof(System.Byte);
            break;

          case (byte)MTBCan29Descriptor.DescriptorDataType.ShortD:
            type = typeof(System.Int16);
            break;

          case (byte)MTBCan29Descriptor.DescriptorDataType.UShortD:
            type = typeof(System.UInt16);
            break;

          case (byte)MTBCan29Descriptor.DescriptorDataType.LongD:
            type = typeof(System.Int32);
            break;

          case (byte)MTBCan29Descriptor.DescriptorDataType.ULongD:
            type = typeof(System.UInt32);
            break;

          case (byte)MTBCan29Descriptor.DescriptorDataType.FloatD:
            type = typeof(System.Single);
            break;

          case (byte)MTBCan29Descriptor.DescriptorDataType.DoubleD:
            type = typeof(System.Double);
            break;

          default:
            if(avoidException)
              return null;

            return new MTBException(MTBResource.Instance.GetResString("errDescriptor"), (MTBExceptionCode)MTBResource.XException.errDescriptor,
                                    blockID.ToString("X"), entryID.ToString("X"), CanNodeAddress.ToString("X"), this.Name);
        }
      }

      object ret;

      try
      {
        // With no type, the whole raw reply is returned, including the four header bytes.
        if(type == null)
          ret = retData; // no conversion
        else
          ret = MTBTool.ConvertCan29Data(retData, 4, type); // type defined from parameter call
      }
      catch
      {
        if(avoidException)
          return null;

        return new MTBException(MTBResource.Instance.GetResString("errDescriptor"), (MTBExceptionCode)MTBResource.XException.errDescriptor,
                                blockID.ToString("X"), entryID.ToString("X"), CanNodeAddress.ToString("X"), this.Name);
      }

      return ret;
    }

    /// <summary>
    /// Write Descriptor
    /// </summary>
    public bool WriteDescriptorCmd(bool permanent, ushort blockID, ushort entryID, Type type, object data)
    {
      object returnData;

      byte dataType;

      if(type == typeof(System.String))
        dataType = (byte)MTBCan29Descriptor.DescriptorDataType.StringD;
      else if(type == typeof(System.SByte))
        dataType = (byte)MTBCan29Descriptor.DescriptorDataType.SByteD;
      else if(type == typeof(System.Byte))
        dataType = (byte)MTBCan29Descriptor.DescriptorDataType.UByteD;
      else if(type == typeof(System.Int16))
        dataType = (byte)MTBCan29Descriptor.DescriptorDataType.ShortD;
      else if(type == typeof(System.UInt16))
        dataType = (byte)MTBCan29Descriptor.DescriptorDataType.UShortD;
      else if(type == typeof(System.Int32))
        dataType = (byte)MTBCan29Descriptor.DescriptorDataType.LongD;
      else if(type == typeof(System.UInt32))
        dataType = (byte)MTBCan29Descriptor.DescriptorDataType.ULongD;
      else if(type == typeof(System.Single))
        dataType = (byte)MTBCan29Descriptor.DescriptorDataType.FloatD;
      else if(type == typeof(System.Double))
        dataType = (byte)MTBCan29Descriptor.DescriptorDataType.DoubleD;
      else
        return false;

      byte[] dataSend = MTBTool.ConvertCan29Data(blockID, (byte)entryID, dataType, data);
      // Write descriptor

      if(!CanPort.SendReadCan29Msg(CanNodeAddress, 0x10, 0x19, 0x15,
                                   (short)(permanent ? MTBCmdSubNr.CAN_DESCR_WRITE_PERMANENT : MTBCmdSubNr.CAN_DESCR_WRITE_TEMPORARY), dataSend, out returnData, CanProcID, 0) ||
       (returnData != null && ((byte[])returnData).Length == 2 && MTBTool.ConvertCan29UShort((byte[])returnData, 0) != 0))
      {
        throw new MTBException(MTBResource.Instance.GetResString("errDescriptor"), (MTBExceptionCode)MTBResource.XException.errDescriptor,
                                blockID.ToString("X"), entryID.ToString("X"), CanNodeAddress.ToString("X"), this.Name);
      }

      return true;
    }
    
    /// <summary>
    /// Write Descriptor
    /// </summary>
    public override bool WriteDescriptorCmd(bool permanent, ushort blockID, ushort entryID, object data)
    {
      // data must not be null, because its runtime type selects the wire type. Example: a boxed
      // ushort is written as UShortD.
      return WriteDescriptorCmd(permanent, blockID, entryID, data.GetType(), data);
    }

    /// <summary>
    /// A write session starts by locking the descriptor and fails if the node does not confirm the
    /// lock.
    /// </summary>
    protected override bool BeginWriteSessionCmd(string clientID)
    {
      return LockDescriptor(true);
    }

    /// <summary>
    /// The session ends with UpdateDescriptor, which returns false only if the descriptor was never
    /// locked.
    /// </summary>
    protected override bool EndWriteSessionCmd(string clientID)
    {
      return UpdateDescriptor();
    }

    public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
    {
      if(log.IsDebugEnabled)
        log.Debug("InitFromXML");

      base.InitFromXML(node, toCompare);

      // Runs after the base configuration, so the BIOS address defaults to the configured node
      // address.
      m_CanBIOSNodeAddress = m_CanNodeAddress;
    }

    /// <summary>
    /// message is space-separated hex bytes, for example "19 15 01", which becomes
    /// {0x19,0x15,0x01}. Any token that fails to parse, including an empty token from doubled
    /// spaces, makes the method return false. The answer lists each reply byte as two uppercase hex
    /// digits followed by a space, so it ends with a trailing space. Nothing is sent unless the
    /// AT_HWRWMASK access bits are set.
    /// </summary>
    public override bool SendRead(string message, out string answer)
    {
      answer = string.Empty;

      if((m_Accessibility & MTBCtrlAccessType.AT_HWRWMASK) == 0)
        return false;

      object returnData;

      try
      {
        string[] messageStr = message.Trim().Split(new Char[] {' '});
        byte[] messageBytes = new byte[messageStr.Length];

        for(int i = 0; i < messageBytes.Length; i++)
          messageBytes[i] = Convert.ToByte(messageStr[i], 16);

        if(!CanPort.SendReadCan29(messageBytes, out returnData, CanProcID, 0))
          return false;
      }
      catch
      {
        return false;
      }

      try
      {
        // A null reply fails this cast and returns false with an empty answer.
        byte[] bufferRet = (byte[])returnData;
        StringBuilder returnString = new StringBuilder();

        for(int i = 0; i < bufferRet.Length; i++)
        {
          returnString.Append(bufferRet[i].ToString("X2"));
          returnString.Append(" ");
        }

        answer = returnString.ToString();
      }
      catch
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Parses the message the same way as SendRead, but sends it without waiting for a reply.
    /// </summary>
    public override bool Send(string message)
    {
      bool ret = false;

      if((m_Accessibility & MTBCtrlAccessType.AT_HWRWMASK) == 0)
        return false;

      try
      {
        string[] messageStr = message.Trim().Split(new Char[] {' '});
        byte[] messageBytes = new byte[messageStr.Length];

        for(int i = 0; i < messageBytes.Length; i++)
          messageBytes[i] = Convert.ToByte(messageStr[i], 16);

        ret = CanPort.Send(messageBytes, CanProcID);
      }
      catch
      {
        return false;
      }

      return ret;
    }

    /// <summary>
    /// Application name of the controlled device.
    /// </summary>
    /// <returns>Valid string or empty string, if error</returns>
    public override string GetApplicationName()
    {
      // Only a nonempty name counts as cached, so a failed read, which yields an empty string, is
      // retried on the next call.
      if(m_ApplicationName.Length > 0)
        return m_ApplicationName;

      if((m_Accessibility & MTBCtrlAccessType.AT_HWRWMASK) == 0)
        return string.Empty;

      m_ApplicationName = ReadApplicationInfoString(CanNodeAddress, (short)MTBCmdSubNr.CAN_INFO_APP_NAME);

      return m_ApplicationName;
    }

    /// <summary>
    /// Application version (for example Firmware) of the controlled device.
    /// </summary>
    /// <returns>Valid string or empty string, if error</returns>
    public override string GetApplicationVersion()
    {
      if(m_ApplicationVersionString.Length > 0)
        return m_ApplicationVersionString;

      if((m_Accessibility & MTBCtrlAccessType.AT_HWRWMASK) == 0)
        return string.Empty;

      try
      {
        m_ApplicationVersionString = ReadApplicationInfoString(CanNodeAddress, (short)MTBCmdSubNr.CAN_INFO_APP_VERSION);

        // Only the first six characters are kept. Example: "1.23.045" becomes "1.23.0".
        if(m_ApplicationVersionString.Length > 6)
          m_ApplicationVersionString = m_ApplicationVersionString.Substring(0, 6);

        return m_ApplicationVersionString;
      }
      catch(Exception ex)
      {
        log.Warn("GetApplicationVersion() failed for " + this.Name, ex);
        // The fallback is cached, so later calls return "0.0" without asking the node again.
        m_ApplicationVersionString = "0.0";
        return "0.0";
      }
    }

    /// <summary>
    /// Application date (for example Firmware) of the controlled device.
    /// </summary>
    /// <returns>Valid string or empty string, if error</returns>
    public override string GetApplicationDate()
    {
      if(m_ApplicationDateString.Length > 0)
        return m_ApplicationDateString;

      if((m_Accessibility & MTBCtrlAccessType.AT_HWRWMASK) == 0)
        return string.Empty;

      m_ApplicationDateString = ReadApplicationInfoString(CanNodeAddress, (short)MTBCmdSubNr.CAN_INFO_APP_DATE);
      return m_ApplicationDateString;
    }

    /// <summary>
    /// Name of the BIOS or field controller.
    /// </summary>
    /// <returns>Valid string or empty string, if error</returns>
    public override string GetBIOSName()
    {
      if(m_BiosName.Length > 0)
        return m_BiosName;

      if((m_Accessibility & MTBCtrlAccessType.AT_HWRWMASK) == 0)
        return string.Empty;

      object returnData;

      // BIOS queries go to m_CanBIOSNodeAddress rather than to CanNodeAddress.
      if(!CanPort.SendReadCan29Msg((short)m_CanBIOSNodeAddress, 0x10, (short)MTBCmdCode.PORT_INFO, 0x02, (short)MTBCmdSubNr.CAN_INFO_BIOS_NAME, "", out returnData, CanProcID, 0))
        return "";

      m_BiosName = MTBTool.ByteArrayToString((byte[])returnData);

      return m_BiosName;
    }

    /// <summary>
    /// Version of the BIOS or field controller.
    /// </summary>
    /// <returns>Valid string or empty string, if error</returns>
    public override string GetBIOSVersion()
    {
      if(m_BiosVersionString.Length > 0)
        return m_BiosVersionString;

      if((m_Accessibility & MTBCtrlAccessType.AT_HWRWMASK) == 0)
        return string.Empty;

      object returnData;

      if(!CanPort.SendReadCan29Msg((short)m_CanBIOSNodeAddress, 0x10, (short)MTBCmdCode.PORT_INFO, 0x02, (short)MTBCmdSubNr.CAN_INFO_BIOS_VERSION, "", out returnData, CanProcID, 0))
        return "";

      // A successful send with no data leaves the cache empty, so the next call retries.
      if(returnData == null)
        return "";

      m_BiosVersionString = MTBTool.ByteArrayToString((byte[])returnData);

      return m_BiosVersionString;
    }

    /// <summary>
    /// Date of the BIOS or field controller.
    /// </summary>
    /// <returns>Valid string or empty string, if error</returns>
    public override string GetBIOSDate()
    {
      if(m_BiosDateString.Length > 0)
        return m_BiosDateString;

      if((m_Accessibility & MTBCtrlAccessType.AT_HWRWMASK) == 0)
        return string.Empty;

      object returnData;

      if(!CanPort.SendReadCan29Msg((short)m_CanBIOSNodeAddress, 0x10, (short)MTBCmdCode.PORT_INFO, 0x02, (short)MTBCmdSubNr.CAN_INFO_BIOS_DATE, "", out returnData, CanProcID, 0))
        return "";

      m_BiosDateString = MTBTool.ByteArrayToString((byte[])returnData);

      return m_BiosDateString;
    }

    /// <summary>
    /// Type of the CPU
    /// </summary>
    /// <returns>Valid string or empty string, if error</returns>
    public override string GetCPUType(bool subBus)
    {
      // Not cached. Each call queries the node again.
      if((m_Accessibility & MTBCtrlAccessType.AT_HWRWMASK) == 0)
        return string.Empty;

      object returnData;

      if(!CanPort.SendReadCan29Msg((short)m_CanBIOSNodeAddress, 0x10, (short)MTBCmdCode.PORT_INFO, 0x02, (short)MTBCmdSubNr.CAN_INFO_CPU_TYPE, "", out returnData, CanProcID, 0))
        return "";

      return MTBTool.ByteArrayToString((byte[])returnData);
    }

    private static readonly ILog log = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);
  }

  //==================================================
  public class MTBCan29Descriptor
  {
    /// <summary>
    /// The numeric values are the type byte at index 3 of a descriptor reply. FloatD and DoubleD
    /// skip to 0x10 and 0x11.
    /// </summary>
    public enum DescriptorDataType : byte {NothingD = 0,
                                           StringD = 0x01,
                                           SByteD = 0x02,
                                           UByteD = 0x03,
                                           ShortD = 0x04,
                                           UShortD = 0x05,
                                           LongD = 0x06,
                                           ULongD = 0x07,
                                           FloatD = 0x10,
                                           DoubleD = 0x11,
                                           Description = 0x1F};

    // union byval
    private ushort m_ID;
    /// <summary>
    /// Entry number. It is one byte wide, matching the single entry byte on the wire.
    /// </summary>
    private byte   m_Entry;

    // type of active data
    private DescriptorDataType m_DataType;

    // data
    private string m_StringVal;
    /// <summary>
    /// Storage is shared by signedness. SByte, Short and Long values all live in m_IntVal, and
    /// Float shares m_DoubleVal with Double.
    /// </summary>
    private int    m_IntVal;
    private uint   m_UIntVal;
    private double m_DoubleVal;


    public MTBCan29Descriptor()
    {
      m_ID = 0;
      m_Entry = 0;

      m_DataType = DescriptorDataType.NothingD;

      m_StringVal = string.Empty;
      m_IntVal = 0;
      m_UIntVal = 0;
      m_DoubleVal = 0.0;
    }

    /// <summary>
    /// Uses the same byte layout that TryReadDescriptorCmd checks. m_StringVal stays null here
    /// unless the type is StringD.
    /// </summary>
    public MTBCan29Descriptor(byte[] descrData)
    { // 2 Bytes ID, 1 Byte Entry, 1 Byte Datatype, n BlockData
      m_ID = MTBTool.ConvertCan29UShort(descrData, 0);

      m_Entry = descrData[2];

      m_DataType = (DescriptorDataType) descrData[3];

      SetData(m_DataType, descrData, 4);
    }

    /// <summary>
    /// NothingD, Description and unknown types fall through without setting any value field.
    /// </summary>
    private void SetData(DescriptorDataType dataType, byte[] data, int startIx)
    {
      switch(dataType)
      {
        case DescriptorDataType.StringD:
          m_StringVal = MTBTool.ConvertCan29String(data, startIx);
          break;

        case DescriptorDataType.SByteD:
          m_IntVal = (sbyte)data[startIx];
          break;

        case DescriptorDataType.UByteD:
          m_UIntVal = data[startIx];
          break;

        case DescriptorDataType.ShortD:
          m_IntVal = MTBTool.ConvertCan29Short(data, startIx);
          break;

        case DescriptorDataType.UShortD:
          m_UIntVal = MTBTool.ConvertCan29UShort(data, startIx);
          break;

        case DescriptorDataType.LongD:
          m_IntVal = MTBTool.ConvertCan29Long(data, startIx);
          break;

        case DescriptorDataType.ULongD:
          m_UIntVal = MTBTool.ConvertCan29ULong(data, startIx);
          break;

        case DescriptorDataType.FloatD:
          m_DoubleVal = MTBTool.ConvertCan29Float(data, startIx);
          break;

        case DescriptorDataType.DoubleD:
          m_DoubleVal = MTBTool.ConvertCan29Double(data, startIx);
          break;
      }
    }

    public string StringVal
    {
      get {return m_StringVal;}
      set {m_DataType = DescriptorDataType.StringD; m_StringVal = value;}
    }
    public sbyte	 SByteVal
    {
      // The getter does not check DataType. It truncates the shared field, so after IntVal = 300
      // it returns (sbyte)300 = 44.
      get {return (sbyte)  m_IntVal;}
      set {m_DataType = DescriptorDataType.SByteD; m_IntVal = value;}
    }
    public byte	 ByteVal
    {
      get {return (byte)  m_UIntVal;}
      set {m_DataType = DescriptorDataType.UByteD; m_UIntVal = value;}
    }
    public short ShortVal
    {
      // Truncates the same way. After IntVal = 70000 this returns 70000 - 65536 = 4464.
      get {return (short)  m_IntVal;}
      set {m_DataType = DescriptorDataType.ShortD; m_IntVal = value;}
    }
    public ushort UShortVal
    {
      get {return (ushort)m_UIntVal;}
      set {m_DataType = DescriptorDataType.UShortD; m_UIntVal = value;}
    }
    public int   IntVal
    {
      get {return m_IntVal;}
      set {m_DataType = DescriptorDataType.LongD;m_IntVal=value;}
    }
    public uint  UIntVal
    {
      get {return m_UIntVal;}
      set {m_DataType = DescriptorDataType.ULongD;m_UIntVal=value;}
    }
    public float FloatVal
    {
      // Stored as double and narrowed only when read.
      get {return (float) m_DoubleVal;}
      set {m_DataType = DescriptorDataType.FloatD;m_DoubleVal=value;}
    }
    public double DoubleVal
    {
      get {return m_DoubleVal;}
      set {m_DataType = DescriptorDataType.DoubleD;m_DoubleVal=value;}
    }

    public DescriptorDataType DataType
    {
      get {return m_DataType;}
      set {m_DataType = value;}
    }

    /// <summary>
    /// NothingD, Description and any other unlisted code all map to Object. The setter maps
    /// unsupported types back to NothingD.
    /// </summary>
    public Type DataSystemType
    {
      get
      {
        switch(m_DataType)
        {
          case DescriptorDataType.NothingD:
            return typeof(System.Object);
          case DescriptorDataType.StringD:
            return typeof(System.String);
          case DescriptorDataType.SByteD:
            return typeof(System.SByte);
          case DescriptorDataType.UByteD:
            return typeof(System.Byte);
          case DescriptorDataType.ShortD:
            return typeof(System.Int16);
          case DescriptorDataType.UShortD:
            return typeof(System.UInt16);
          case DescriptorDataType.LongD:
            return typeof(System.Int32);
          case DescriptorDataType.ULongD:
            return typeof(System.UInt32);
          case DescriptorDataType.FloatD:
            return typeof(System.Single);
          case DescriptorDataType.DoubleD:
            return typeof(System.Double);
        }

        return typeof(System.Object);
      }
      set
      {
        if(value == typeof(System.String))
          m_DataType = DescriptorDataType.StringD;
        else if(value == typeof(System.SByte))
          m_DataType = DescriptorDataType.SByteD;
        else if(value == typeof(System.Byte))
          m_DataType = DescriptorDataType.UByteD;
        else if(value == typeof(System.Int16))
          m_DataType = DescriptorDataType.ShortD;
        else if(value == typeof(System.UInt16))
          m_DataType = DescriptorDataType.UShortD;
        else if(value == typeof(System.Int32))
          m_DataType = DescriptorDataType.LongD;
        else if(value == typeof(System.UInt32))
          m_DataType = DescriptorDataType.ULongD;
        else if(value == typeof(System.Single))
          m_DataType = DescriptorDataType.FloatD;
        else if(value == typeof(System.Double))
          m_DataType = DescriptorDataType.DoubleD;
        else
          m_DataType = DescriptorDataType.NothingD;
      }
    }
  }
}
