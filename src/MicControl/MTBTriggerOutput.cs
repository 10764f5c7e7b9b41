/*
 * Models one numbered trigger output line of a CAN-controlled device and keeps a local copy of its
 * five settings: input signal mode, invert flag, direct input number, and the AND and OR channel
 * masks. Each public setter checks the parent's accessibility and lock state. It then sends the
 * complete configuration, built from the cached settings with one value replaced, and updates the
 * cache only after the device accepts it. Getters read from the device when the parent is not
 * monitoring; otherwise incoming configuration messages passed to AnalyseConfigurationMessage keep
 * the cache current. Every path raises a setting's change event before overwriting its cached
 * value, because the event methods detect a change by comparing against the cache.
 */
#region using directives

using System;
using System.Collections.Generic;
using ZENLELIO.MTB.Api;

#endregion

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// m_Parent and m_Number come from MTBTriggerLineBase; m_Number identifies this line in every
    /// message sent here.
    /// </summary>
    public class MTBTriggerOutput : MTBTriggerLineBase, IMTBAMPTriggerOutput
    {
        /// <summary>
        /// Last known signal mode. OnMTBInputSignalModeChanged compares against it to decide
        /// whether to fire, so it must be assigned only after that call.
        /// </summary>
        private MTBAMPTriggerInput                        m_InputSignalMode;
        private bool                                      m_InvertSignal;
        /// <summary>
        /// Last decoded direct input number. It is kept when the device reports one of the
        /// synthesized modes, so switching back to Direct through SetInputSignalMode resends this
        /// number.
        /// </summary>
        private byte                                      m_DirectInput;
        /// <summary>
        /// Holds only the AND and OR masks, keyed by operation; every write sends both.
        /// </summary>
        private Dictionary<MTBAMPTriggerMaskOperation, ushort> m_ChannelMask;

        #region Constructor

        public MTBTriggerOutput(MTBCtrlCan29TriggerController parent, byte number)
            : base(parent, number)
        {
            // Both keys are seeded here because the setters and change checks read them with the
            // indexer, which throws KeyNotFoundException on a missing key. With the zero seeds, a
            // first nonzero mask from the device counts as a change.
            m_ChannelMask = new Dictionary<MTBAMPTriggerMaskOperation, ushort>(2);
            m_ChannelMask[MTBAMPTriggerMaskOperation.AND] = 0;
            m_ChannelMask[MTBAMPTriggerMaskOperation.OR]  = 0;
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Reads the full configuration from the device and refreshes all five cached settings,
        /// firing events for those that differ. If the read fails it returns false and leaves the
        /// cache untouched without firing events. It works whether or not the parent is monitoring.
        /// </summary>
        public bool UpdateConfiguration()
        {
            MTBAMPTriggerInput signalMode;
            bool               invert;
            byte               directInput;
            ushort             ANDmask;
            ushort             ORmask;

            if (!ReadConfiguration(out signalMode, out invert, out directInput, out ANDmask, out ORmask)) return false;

            // The events fire before the assignments below so that each On method still sees the
            // old value; assigning first would suppress every notification.
            OnMTBInputSignalModeChanged(signalMode);
            OnMTBInvertSignalChanged(invert);
            OnMTBDirectInputChanged(directInput);
            OnMTBChannelInputChanged(MTBAMPTriggerMaskOperation.AND, ANDmask);
            OnMTBChannelInputChanged(MTBAMPTriggerMaskOperation.OR, ORmask);

            m_InputSignalMode                                = signalMode;
            m_InvertSignal                                   = invert;
            m_DirectInput                                    = directInput;
            m_ChannelMask[MTBAMPTriggerMaskOperation.AND]    = ANDmask;
            m_ChannelMask[MTBAMPTriggerMaskOperation.OR]     = ORmask;

            return true;
        }

        /// <summary>
        /// Encodes the settings into one configuration byte plus the two masks and sends them for
        /// this line. The byte is the invert flag 0x40 ORed with a mode code: 0x21 for
        /// SynthesizedImageValid, 0x22 for SynthesizedImageInvalid, or the direct input number for
        /// Direct. Example: invert true with SynthesizedImageValid gives 0x40 | 0x21 = 0x61; invert
        /// false with Direct and input 5 gives 0x05.
        /// </summary>
        private bool SetConfigurationCmd(MTBAMPTriggerInput inputSignalMode,
                                         bool               invert,
                                         byte               directInput,
                                         ushort             ANDmask,
                                         ushort             ORmask)
        {
            object reply;
            byte   data = 0;

            if (invert) data |= 0x40;
            // A mode value outside these three cases adds no bits, leaving only the invert flag.
            switch (inputSignalMode)
            {
                case MTBAMPTriggerInput.SynthesizedImageValid:
                    data |= 0x21;
                    break;
                case MTBAMPTriggerInput.SynthesizedImageInvalid:
                    data |= 0x22;
                    break;
                case MTBAMPTriggerInput.Direct:
                    data |= directInput;
                    break;
            }

            // The line number, both masks and the configuration byte are packed into one payload.
            byte[] msgBytes = MTBTool.ConvertCan29Data(m_Number,
                                                       ANDmask,
                                                       ORmask,
                                                       data);
                                          
            // The third argument is 0x13 while the parent is locked and 0x03 otherwise. A send
            // failure returns false before any cached value or event changes.
            if (!m_Parent.SendReadMessage(0x19, 0xC0,
                                          (short)(m_Parent.IsLocked ? 0x13 : 0x03),
                                          msgBytes, out reply, 0)) return false;
            // A null reply counts as success. A reply longer than one byte whose 16-bit value at
            // offset 1 is nonzero is treated as a rejection and returns false without touching the
            // cache.
            if (reply != null)
            {
                byte[] resultMsg = (byte[])reply;
                if (resultMsg.Length > 1 && MTBTool.ConvertCan29Short(resultMsg, 1) != 0) return false;
            }

            // Reached only after the device accepted the write. The events come first so they
            // compare against the previous cached values.
            OnMTBInputSignalModeChanged(inputSignalMode);
            OnMTBInvertSignalChanged(invert);
            OnMTBDirectInputChanged(directInput);
            OnMTBChannelInputChanged(MTBAMPTriggerMaskOperation.AND, ANDmask);
            OnMTBChannelInputChanged(MTBAMPTriggerMaskOperation.OR, ORmask);

            m_InputSignalMode                                = inputSignalMode;
            m_InvertSignal                                   = invert;
            m_DirectInput                                    = directInput;
            m_ChannelMask[MTBAMPTriggerMaskOperation.AND]    = ANDmask;
            m_ChannelMask[MTBAMPTriggerMaskOperation.OR]     = ORmask;

            return true;
        }

        /// <summary>
        /// Queries this line's configuration and decodes the reply: byte 5 carries the
        /// configuration byte, and offsets 1 and 3 carry the AND and OR masks. The out values are
        /// preset so they are defined even when the send fails; callers ignore them when false is
        /// returned.
        /// </summary>
        private bool ReadConfiguration(out MTBAMPTriggerInput inputSignalMode,
                                       out bool               invert,
                                       out byte               directInput,
                                       out ushort             ANDmask,
                                       out ushort             ORmask)
        {
            inputSignalMode = MTBAMPTriggerInput.Direct;
            invert          = false;
            // Preset to the cached number so it survives when the reply holds a synthesized-mode
            // code rather than a direct input.
            directInput     = m_DirectInput;
            ANDmask         = 0;
            ORmask          = 0;

            object reply;
            byte[] msgBytes = new byte[] { m_Number };

            if (!m_Parent.SendReadMessage(0x18, 0xC0, 0x03,
                                          msgBytes, out reply, 0)) return false;

            // Once the send succeeds, the reply must be a byte array of at least six bytes, since
            // index 5 is read directly.
            byte[] resultMsg = (byte[])reply;
            byte   data      = resultMsg[5];

            // Masking with 0x3F clears the invert bit (and bit 0x80) before the mode is decoded.
            byte dataNoInvert = (byte)(data & 0x3F);
            switch (dataNoInvert)
            {
                case 0x21: inputSignalMode = MTBAMPTriggerInput.SynthesizedImageValid;
                    break;
                case 0x22: inputSignalMode = MTBAMPTriggerInput.SynthesizedImageInvalid;
                    break;
                // Codes 0x00 through 0x20 are taken as direct input numbers. Codes 0x23 to 0x3F
                // match nothing, which leaves the mode as Direct with the cached direct input.
                // Example: 0x45 gives Direct, input 5, invert on; 0x63 gives Direct, the cached
                // input, invert on.
                default:
                           if(dataNoInvert <= 0x20) directInput = dataNoInvert;
                    break;
            }
            // Invert is tested on the unmasked byte, independently of the mode code.
            invert = ((data & 0x40) == 0x40);

            ANDmask = MTBTool.ConvertCan29UShort(resultMsg, 1);
            ORmask  = MTBTool.ConvertCan29UShort(resultMsg, 3);
            return true;
        }

        #endregion

        #region InputSignalMode

        /// <summary>
        /// Each single-value setter resends the whole configuration and takes the other four
        /// settings from the cache, so the device receives whatever the cache currently holds for
        /// them.
        /// </summary>
        private bool SetInputSignalModeCmd(MTBAMPTriggerInput inputSignalMode)
        {
            return SetConfigurationCmd(inputSignalMode, m_InvertSignal, m_DirectInput,
                                       m_ChannelMask[MTBAMPTriggerMaskOperation.AND],
                                       m_ChannelMask[MTBAMPTriggerMaskOperation.OR]);
        }

        /// <summary>
        /// A failed read yields the cached mode, so the caller sees no change and no event fires.
        /// </summary>
        private MTBAMPTriggerInput ReadInputSignalMode()
        {
            MTBAMPTriggerInput signalMode;
            bool               invert;
            byte               directInput = m_DirectInput;
            ushort             ANDmask;
            ushort             ORmask;
            if (!ReadConfiguration(out signalMode, out invert, out directInput, out ANDmask, out ORmask))
                return m_InputSignalMode;
            return signalMode;
        }

        /// <summary>
        /// Fires only when the value differs from the cache, so callers must call this before
        /// assigning m_InputSignalMode. Each subscriber goes to AsyncHelper.FireAndForget
        /// separately; if that throws, only that subscriber is unsubscribed and the exception is
        /// traced.
        /// </summary>
        private void OnMTBInputSignalModeChanged(MTBAMPTriggerInput signalMode)
        {
            if (signalMode == m_InputSignalMode) return;
            if (MTBInputSignalModeChangedEvent != null)
            {
                foreach (MTBAMPTriggerOutputInputSignalModeChangedHandler handler in MTBInputSignalModeChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_Parent.UniqueName, handler, signalMode);
                    }
                    catch (Exception ex)
                    {
                        // Removing the handler does not disturb the loop, because
                        // GetInvocationList returned a separate array.
                        MTBInputSignalModeChangedEvent -= handler;
                        AsyncHelper.TraceEventException(ex, MTBInputSignalModeChangedEvent);
                    }
                }
            }
        }

        #endregion

        #region InvertSignal

        /// <summary>
        /// Changes only the invert flag; the mode, direct input and masks come from the cache.
        /// </summary>
        private bool SetInvertSignalCmd(bool invert)
        {
            return SetConfigurationCmd(m_InputSignalMode, invert, m_DirectInput,
                                       m_ChannelMask[MTBAMPTriggerMaskOperation.AND],
                                       m_ChannelMask[MTBAMPTriggerMaskOperation.OR]);
        }

        /// <summary>
        /// Returns the cached flag if the read fails.
        /// </summary>
        private bool ReadInvertSignal()
        {
            MTBAMPTriggerInput signalMode;
            bool               invert      = false;
            byte               directInput = m_DirectInput;
            ushort             ANDmask;
            ushort             ORmask;
            if (!ReadConfiguration(out signalMode, out invert, out directInput, out ANDmask, out ORmask))
                return m_InvertSignal;
            return invert;
        }

        /// <summary>
        /// Follows the same compare-then-dispatch rule as OnMTBInputSignalModeChanged, checked
        /// against m_InvertSignal.
        /// </summary>
        private void OnMTBInvertSignalChanged(bool invertSignal)
        {
            if (invertSignal == m_InvertSignal) return;
            if (MTBInvertSignalChangedEvent != null)
            {
                foreach (MTBAMPTriggerOutputInvertSignalChangedHandler handler in MTBInvertSignalChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_Parent.UniqueName, handler, invertSignal);
                    }
                    catch (Exception ex)
                    {
                        MTBInvertSignalChangedEvent -= handler;
                        AsyncHelper.TraceEventException(ex, MTBInvertSignalChangedEvent);
                    }
                }
            }
        }

        #endregion

        #region DirectInput

        /// <summary>
        /// The new number is passed even when the cached mode is not Direct. In that case the
        /// configuration byte carries only the mode code, and the number just updates the cache
        /// after a successful write.
        /// </summary>
        private bool SetDirectInputCmd(byte input)
        {
            return SetConfigurationCmd(m_InputSignalMode, m_InvertSignal, input,
                                       m_ChannelMask[MTBAMPTriggerMaskOperation.AND],
                                       m_ChannelMask[MTBAMPTriggerMaskOperation.OR]);
        }

        /// <summary>
        /// Returns the cached number if the read fails or the device reports a synthesized mode.
        /// </summary>
        private byte ReadDirectInput()
        {
            MTBAMPTriggerInput signalMode;
            bool               invert;
            byte               directInput = m_DirectInput;
            ushort             ANDmask;
            ushort             ORmask;
            if (!ReadConfiguration(out signalMode, out invert, out directInput, out ANDmask, out ORmask))
                return m_DirectInput;
            return directInput;
        }

        /// <summary>
        /// Follows the same compare-then-dispatch rule, checked against m_DirectInput.
        /// </summary>
        private void OnMTBDirectInputChanged(byte input)
        {
            if (input == m_DirectInput) return;
            if (MTBDirectInputChangedEvent != null)
            {
                foreach (MTBAMPTriggerOutputDirectInputChangedHandler handler in MTBDirectInputChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_Parent.UniqueName, handler, input);
                    }
                    catch (Exception ex)
                    {
                        MTBDirectInputChangedEvent -= handler;
                        AsyncHelper.TraceEventException(ex, MTBDirectInputChangedEvent);
                    }
                }
            }
        }

        #endregion

        #region ChannelInput

        /// <summary>
        /// Replaces only the mask named by operation and keeps the other from the cache. Example:
        /// with cached AND 0x0003 and OR 0x0010, SetChannelInputCmd(OR, 0x0100) sends AND 0x0003
        /// and OR 0x0100.
        /// </summary>
        private bool SetChannelInputCmd(MTBAMPTriggerMaskOperation operation,
                                        ushort                     mask)
        {
            return SetConfigurationCmd(m_InputSignalMode, m_InvertSignal, m_DirectInput,
                                       (operation == MTBAMPTriggerMaskOperation.AND ? mask : m_ChannelMask[MTBAMPTriggerMaskOperation.AND]),
                                       (operation == MTBAMPTriggerMaskOperation.OR ?  mask : m_ChannelMask[MTBAMPTriggerMaskOperation.OR]));
        }

        /// <summary>
        /// Reads both masks but returns only the one for operation; on failure it returns that
        /// cached mask.
        /// </summary>
        private ushort ReadChannelInput(MTBAMPTriggerMaskOperation operation)
        {
            MTBAMPTriggerInput signalMode;
            bool               invert;
            byte               directInput = m_DirectInput;
            ushort             ANDmask;
            ushort             ORmask;
            if (!ReadConfiguration(out signalMode, out invert, out directInput, out ANDmask, out ORmask))
                return m_ChannelMask[operation];
            return operation == MTBAMPTriggerMaskOperation.AND ? ANDmask : ORmask;
        }

        /// <summary>
        /// Compares only the mask for this operation, so AND and OR changes raise separate events,
        /// each carrying its operation with the new mask.
        /// </summary>
        private void OnMTBChannelInputChanged(MTBAMPTriggerMaskOperation operation,
                                              ushort                     mask)
        {
            if (m_ChannelMask[operation]  == mask) return;
            if (MTBChannelInputChangedEvent != null)
            {
                foreach (MTBAMPTriggerOutputChannelInputChangedHandler handler in MTBChannelInputChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_Parent.UniqueName, handler, operation, mask);
                    }
                    catch (Exception ex)
                    {
                        MTBChannelInputChangedEvent -= handler;
                        AsyncHelper.TraceEventException(ex, MTBChannelInputChangedEvent);
                    }
                }
            }
        }
        #endregion

        #region event analysing

        /// <summary>
        /// Decodes an incoming configuration message with the same layout as the ReadConfiguration
        /// reply, applies it to the cache and raises events for changed settings. While the parent
        /// is monitoring, this is what keeps the cache current, since the getters then skip device
        /// reads.
        /// </summary>
        internal override void AnalyseConfigurationMessage(byte[] msgBytes)
        {
            byte data = msgBytes[5];
            MTBAMPTriggerInput signalMode = MTBAMPTriggerInput.Direct;
            byte               directInput = m_DirectInput;
            byte dataNoInvert = (byte)(data & 0x3F);
            switch (dataNoInvert)
            {
                case 0x21: signalMode = MTBAMPTriggerInput.SynthesizedImageValid;
                    break;
                case 0x22: signalMode = MTBAMPTriggerInput.SynthesizedImageInvalid;
                    break;
                default:
                           if(dataNoInvert <= 0x20) directInput = dataNoInvert;
                    break;
            }
            bool invert = ((data & 0x40) == 0x40);

            ushort ANDmask = MTBTool.ConvertCan29UShort(msgBytes, 1);
            ushort ORmask  = MTBTool.ConvertCan29UShort(msgBytes, 3);

            OnMTBInputSignalModeChanged(signalMode);
            // Direct input is raised before invert here, unlike the other update paths, so
            // subscribers cannot rely on a fixed event order.
            OnMTBDirectInputChanged(directInput);
            OnMTBInvertSignalChanged(invert);
            OnMTBChannelInputChanged(MTBAMPTriggerMaskOperation.AND, ANDmask);
            OnMTBChannelInputChanged(MTBAMPTriggerMaskOperation.OR, ORmask);

            m_InputSignalMode                             = signalMode;
            m_DirectInput                                 = directInput;
            m_InvertSignal                                = invert;
            m_ChannelMask[MTBAMPTriggerMaskOperation.AND] = ANDmask;
            m_ChannelMask[MTBAMPTriggerMaskOperation.OR]  = ORmask;
        }

        #endregion

        #region IMTBAMPTriggerOutput Members

        /// <summary>
        /// The parent must first be Controllable and then not locked at all; this overload has no
        /// client ID, so any lock blocks it. Returns the result of the device write.
        /// </summary>
        public bool SetInputSignalMode(MTBAMPTriggerInput inputSignalMode)
        {
            if ((m_Parent.Accessibility & MTBCtrlAccessibility.Controllable) == 0x00)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                                       MTBExceptionCode.DeviceCantFullfillRequest);

            if (m_Parent.IsLocked) throw new MTBException(
                MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);

            return SetInputSignalModeCmd(inputSignalMode);
        }

        /// <summary>
        /// This overload rejects only a lock held for another client, so the client owning the lock
        /// can still change the setting.
        /// </summary>
        public bool SetInputSignalMode(string clientID,
                                       MTBAMPTriggerInput inputSignalMode)
        {
            if ((m_Parent.Accessibility & MTBCtrlAccessibility.Controllable) == 0x00)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                                       MTBExceptionCode.DeviceCantFullfillRequest);

            if (m_Parent.IsLockedForOtherClient(clientID)) throw new MTBException(
                MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.InvalidLockingID);

            return SetInputSignalModeCmd(inputSignalMode);
        }

        /// <summary>
        /// Requires Controllable even for reading. When the parent is not monitoring, it polls the
        /// device, raises the event if the value changed, and caches the result. When monitoring,
        /// it returns the cache as kept by AnalyseConfigurationMessage.
        /// </summary>
        public MTBAMPTriggerInput GetInputSignalMode()
        {
            if ((m_Parent.Accessibility & MTBCtrlAccessibility.Controllable) == 0x00)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                                       MTBExceptionCode.DeviceCantFullfillRequest);
            if (!m_Parent.IsMonitoring)
            {
                MTBAMPTriggerInput signalMode = ReadInputSignalMode();
                OnMTBInputSignalModeChanged(signalMode);
                m_InputSignalMode = signalMode;
            }

            return m_InputSignalMode;
        }

        /// <summary>
        /// Raised with the new mode once a difference from the cached mode is detected, before the
        /// cache is overwritten.
        /// </summary>
        public event MTBAMPTriggerOutputInputSignalModeChangedHandler MTBInputSignalModeChangedEvent;

        /// <summary>
        /// Same accessibility and any-lock checks as the first SetInputSignalMode overload.
        /// </summary>
        public bool SetInvertSignal(bool invert)
        {
            if ((m_Parent.Accessibility & MTBCtrlAccessibility.Controllable) == 0x00)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                                       MTBExceptionCode.DeviceCantFullfillRequest);

            if (m_Parent.IsLocked) throw new MTBException(
                MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);

            return SetInvertSignalCmd(invert);
        }

        /// <summary>
        /// Only a lock held for another client blocks this call.
        /// </summary>
        public bool SetInvertSignal(string clientID, bool invert)
        {
            if ((m_Parent.Accessibility & MTBCtrlAccessibility.Controllable) == 0x00)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                                       MTBExceptionCode.DeviceCantFullfillRequest);

            if (m_Parent.IsLockedForOtherClient(clientID)) throw new MTBException(
                MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.InvalidLockingID);

            return SetInvertSignalCmd(invert);
        }

        /// <summary>
        /// Polls the device only when the parent is not monitoring; otherwise it returns the cached
        /// flag.
        /// </summary>
        public bool GetInvertSignal()
        {
            if ((m_Parent.Accessibility & MTBCtrlAccessibility.Controllable) == 0x00)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                                       MTBExceptionCode.DeviceCantFullfillRequest);
            if (!m_Parent.IsMonitoring)
            {
                bool invert = ReadInvertSignal();
                OnMTBInvertSignalChanged(invert);
                m_InvertSignal = invert;
            }

            return m_InvertSignal;
        }

        public event MTBAMPTriggerOutputInvertSignalChangedHandler MTBInvertSignalChangedEvent;

        /// <summary>
        /// The byte is sent unvalidated and is ORed into the configuration byte when the cached
        /// mode is Direct.
        /// </summary>
        public bool SetDirectInput(byte input)
        {
            if ((m_Parent.Accessibility & MTBCtrlAccessibility.Controllable) == 0x00)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                                       MTBExceptionCode.DeviceCantFullfillRequest);

            if (m_Parent.IsLocked) throw new MTBException(
                MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);

            return SetDirectInputCmd(input);
        }

        public bool SetDirectInput(string clientID, byte input)
        {
            if ((m_Parent.Accessibility & MTBCtrlAccessibility.Controllable) == 0x00)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                                       MTBExceptionCode.DeviceCantFullfillRequest);

            if (m_Parent.IsLockedForOtherClient(clientID)) throw new MTBException(
                MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.InvalidLockingID);

            return SetDirectInputCmd(input);
        }

        /// <summary>
        /// Polls the device only when the parent is not monitoring; a synthesized mode on the
        /// device leaves the cached number unchanged.
        /// </summary>
        public byte GetDirectInput()
        {
            if ((m_Parent.Accessibility & MTBCtrlAccessibility.Controllable) == 0x00)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                                       MTBExceptionCode.DeviceCantFullfillRequest);

            if (!m_Parent.IsMonitoring)
            {
                byte input = ReadDirectInput();
                OnMTBDirectInputChanged(input);
                m_DirectInput = input;
            }

            return m_DirectInput;
        }

        public event MTBAMPTriggerOutputDirectInputChangedHandler MTBDirectInputChangedEvent;

        /// <summary>
        /// Sets one of the two masks; the other is resent unchanged from the cache.
        /// </summary>
        public bool SetChannelInput(MTBAMPTriggerMaskOperation operation,
                                    ushort mask)
        {
            if ((m_Parent.Accessibility & MTBCtrlAccessibility.Controllable) == 0x00)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                                       MTBExceptionCode.DeviceCantFullfillRequest);

            if (m_Parent.IsLocked) throw new MTBException(
                MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);

            return SetChannelInputCmd(operation, mask);
        }

        public bool SetChannelInput(string clientID,
                                    MTBAMPTriggerMaskOperation operation,
                                    ushort mask)
        {
            if ((m_Parent.Accessibility & MTBCtrlAccessibility.Controllable) == 0x00)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                                       MTBExceptionCode.DeviceCantFullfillRequest);

            if (m_Parent.IsLockedForOtherClient(clientID)) throw new MTBException(
                MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.InvalidLockingID);

            return SetChannelInputCmd(operation, mask);
        }

        /// <summary>
        /// operation selects the cached entry; the constructor guarantees both AND and OR keys
        /// exist.
        /// </summary>
        public ushort GetChannelInput(MTBAMPTriggerMaskOperation operation)
        {
            if ((m_Parent.Accessibility & MTBCtrlAccessibility.Controllable) == 0x00)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                                       MTBExceptionCode.DeviceCantFullfillRequest);

            if (!m_Parent.IsMonitoring)
            {
                ushort mask = ReadChannelInput(operation);
                OnMTBChannelInputChanged(operation, mask);
                m_ChannelMask[operation] = mask;
            }

            return m_ChannelMask[operation];
        }

        public event MTBAMPTriggerOutputChannelInputChangedHandler MTBChannelInputChangedEvent;
        #endregion
    }
}
