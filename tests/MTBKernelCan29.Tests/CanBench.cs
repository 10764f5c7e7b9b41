/*
 * Runs the kernel over a scripted CAN port. Every frame the kernel sends is recorded as a Frame
 * and passed to the test's Answer, whose return value becomes the node's direct reply, while Post
 * pushes node frames to the PC. The constructor wires the port before loading the configuration,
 * so frames sent while devices start are recorded and answered too. Sent, SentTo and ClearSent
 * read and reset the record under a lock, and WaitFor polls for state set by events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;

namespace MTBKernelCan29.Tests
{
    /// <summary>A CAN29 message sent to the stand-in port.</summary>
    public sealed class Frame
    {
        public short Dest, Source, Class, Nr, Sub, PID;
        public object Data;
        public CanBench Bench;

        public byte[] Bytes
        {
            // Frames without byte data, such as the DBNull that Post uses for empty payloads, read
            // as an empty array.
            get { return Data as byte[] ?? new byte[0]; }
        }

        public bool Is(int cmdClass, int nr, int sub)
        {
            return Class == cmdClass && Nr == nr && Sub == sub;
        }

        public override string ToString()
        {
            return string.Format("{0:X2}->{1:X2} {2:X2}/{3:X2}/{4:X2} [{5}]", Source, Dest, Class, Nr, Sub, BitConverter.ToString(Bytes));
        }
    }

    /// <summary>
    /// Starts the kernel from a configuration string on the stand-in port; the test's Answer plays the nodes.
    /// </summary>
    public sealed class CanBench
    {
        public readonly Port Port = new Port();
        public readonly MTBCtrlRoot Root;
        /// <summary>
        /// Read anew for each frame, so a test may swap it after start; null means no node answers.
        /// </summary>
        public Func<Frame, object> Answer;

        private readonly List<Frame> m_Sent = new List<Frame>();

        public CanBench(string configuration, Func<Frame, object> answer = null)
        {
            Answer = answer;
            // The record is locked because Sent and ClearSent may run on other threads than the
            // sender.
            Port.Node = delegate(short dest, short source, short cmdClass, short nr, short sub, short pid, object data)
            {
                Frame frame = new Frame { Bench = this, Dest = dest, Source = source, Class = cmdClass, Nr = nr, Sub = sub, PID = pid, Data = data };

                lock (m_Sent)
                    m_Sent.Add(frame);

                return Answer == null ? null : Answer(frame);
            };

            XmlDocument document = new XmlDocument();
            document.LoadXml(configuration);
            Root = new MTBCtrlRoot(Port);
            Root.LoadConfiguration(document);
        }

        public Frame[] Sent
        {
            get
            {
                lock (m_Sent)
                    return m_Sent.ToArray();
            }
        }

        public Frame[] SentTo(int cmdClass, int nr, int sub)
        {
            return Sent.Where(f => f.Is(cmdClass, nr, sub)).ToArray();
        }

        public void ClearSent()
        {
            lock (m_Sent)
                m_Sent.Clear();
        }

        public T Get<T>(string id) where T : class
        {
            return (T)(object)Root.GetComponentFullConfig(id);
        }

        public T Device<T>(string id) where T : MTBCtrlDevice
        {
            // First throws if no device has the ID.
            return (T)Root.Devices.First(d => d.ID == id);
        }

        /// <summary>A node message to the PC (0x10).</summary>
        public void Post(int source, int cmdClass, int nr, int sub, int pid, params int[] data)
        {
            // An empty data list is posted as DBNull.Value rather than an empty array.
            Port.Post(0x10, (short)source, (short)cmdClass, (short)nr, (short)sub, (short)pid, data.Length == 0 ? (object)DBNull.Value : B(data));
        }

        public static byte[] B(params int[] values)
        {
            // Each int is cast to byte, keeping its low eight bits, so 0x150 would become 0x50.
            return values.Select(v => (byte)v).ToArray();
        }

        /// <summary>Waits until the condition holds (events arrive on the thread pool).</summary>
        public static bool WaitFor(Func<bool> condition, int timeout = 3000)
        {
            // Polls every 5 ms and returns false once the timeout, 3000 ms by default, has passed.
            Stopwatch watch = Stopwatch.StartNew();

            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeout)
                    return false;

                Thread.Sleep(5);
            }

            return true;
        }
    }
}
