using System;
using System.Collections.Generic;
using System.Text;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Converts between values and the data bytes of CAN29 messages (multi-byte values big-endian, texts ASCII).
    /// </summary>
    public static class MTBTool
    {
        /// <summary>
        /// Tells whether a value lies within a deviation around a reference value (bounds included).
        /// </summary>
        /// <param name="value">The value to test.</param>
        /// <param name="reference">The reference value.</param>
        /// <param name="deviation">The largest allowed distance between value and reference.</param>
        /// <returns>True if |value - reference| &lt;= deviation.</returns>
        public static bool IsInRange(int value, int reference, int deviation)
        {
            return Math.Abs((long)value - reference) <= deviation;
        }

        /// <summary>
        /// Reads an unsigned 16 bit value (big-endian) from CAN29 data.
        /// </summary>
        /// <param name="data">The message data.</param>
        /// <param name="startIndex">Index of the most significant byte.</param>
        /// <returns>The value.</returns>
        public static ushort ConvertCan29UShort(byte[] data, int startIndex)
        {
            return (ushort)ReadBigEndian(data, startIndex, 2);
        }

        /// <summary>
        /// Reads a signed 16 bit value (big-endian) from CAN29 data.
        /// </summary>
        /// <param name="data">The message data.</param>
        /// <param name="startIndex">Index of the most significant byte.</param>
        /// <returns>The value.</returns>
        public static short ConvertCan29Short(byte[] data, int startIndex)
        {
            return unchecked((short)ReadBigEndian(data, startIndex, 2));
        }

        /// <summary>
        /// Reads a signed 32 bit value (big-endian) from CAN29 data.
        /// </summary>
        /// <param name="data">The message data.</param>
        /// <param name="startIndex">Index of the most significant byte.</param>
        /// <returns>The value.</returns>
        public static int ConvertCan29Long(byte[] data, int startIndex)
        {
            return unchecked((int)ReadBigEndian(data, startIndex, 4));
        }

        /// <summary>
        /// Reads an unsigned 32 bit value (big-endian) from CAN29 data.
        /// </summary>
        /// <param name="data">The message data.</param>
        /// <param name="startIndex">Index of the most significant byte.</param>
        /// <returns>The value.</returns>
        public static uint ConvertCan29ULong(byte[] data, int startIndex)
        {
            return (uint)ReadBigEndian(data, startIndex, 4);
        }

        /// <summary>
        /// Reads a 32 bit floating point value (IEEE 754, big-endian) from CAN29 data.
        /// </summary>
        /// <param name="data">The message data.</param>
        /// <param name="startIndex">Index of the most significant byte.</param>
        /// <returns>The value.</returns>
        public static float ConvertCan29Float(byte[] data, int startIndex)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(ConvertCan29Long(data, startIndex)), 0);
        }

        /// <summary>
        /// Reads a 64 bit floating point value (IEEE 754, big-endian) from CAN29 data.
        /// </summary>
        /// <param name="data">The message data.</param>
        /// <param name="startIndex">Index of the most significant byte.</param>
        /// <returns>The value.</returns>
        public static double ConvertCan29Double(byte[] data, int startIndex)
        {
            return BitConverter.Int64BitsToDouble(unchecked((long)ReadBigEndian(data, startIndex, 8)));
        }

        /// <summary>
        /// Reads an ASCII text from CAN29 data, up to a 0 byte or the end of the data.
        /// </summary>
        /// <param name="data">The message data.</param>
        /// <param name="startIndex">Index of the first character.</param>
        /// <returns>The text without the terminating 0 byte.</returns>
        public static string ConvertCan29String(byte[] data, int startIndex)
        {
            int endIndex = startIndex;
            while (endIndex < data.Length && data[endIndex] != 0)
            {
                endIndex++;
            }

            return Encoding.ASCII.GetString(data, startIndex, endIndex - startIndex);
        }

        /// <summary>
        /// Reads an ASCII text from the start of a byte array, up to a 0 byte or the end of the array.
        /// </summary>
        /// <param name="data">The bytes; null gives an empty text.</param>
        /// <returns>The text without the terminating 0 byte.</returns>
        public static string ByteArrayToString(byte[] data)
        {
            if (data == null)
            {
                return string.Empty;
            }

            return ConvertCan29String(data, 0);
        }

        /// <summary>
        /// Reads one value of the given type from CAN29 data.
        /// </summary>
        /// <param name="data">The message data.</param>
        /// <param name="startIndex">Index of the first byte of the value.</param>
        /// <param name="type">String, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Single, Double or an enum of one of them.</param>
        /// <returns>The value, boxed as the given type.</returns>
        /// <exception cref="ArgumentException">The type is not supported.</exception>
        public static object ConvertCan29Data(byte[] data, int startIndex, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            if (type.IsEnum)
            {
                return Enum.ToObject(type, ConvertCan29Data(data, startIndex, Enum.GetUnderlyingType(type)));
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.String:
                    return ConvertCan29String(data, startIndex);
                case TypeCode.SByte:
                    return unchecked((sbyte)data[startIndex]);
                case TypeCode.Byte:
                    return data[startIndex];
                case TypeCode.Int16:
                    return ConvertCan29Short(data, startIndex);
                case TypeCode.UInt16:
                    return ConvertCan29UShort(data, startIndex);
                case TypeCode.Int32:
                    return ConvertCan29Long(data, startIndex);
                case TypeCode.UInt32:
                    return ConvertCan29ULong(data, startIndex);
                case TypeCode.Int64:
                    return unchecked((long)ReadBigEndian(data, startIndex, 8));
                case TypeCode.UInt64:
                    return ReadBigEndian(data, startIndex, 8);
                case TypeCode.Single:
                    return ConvertCan29Float(data, startIndex);
                case TypeCode.Double:
                    return ConvertCan29Double(data, startIndex);
                default:
                    throw new ArgumentException("A CAN29 value of type " + type.FullName + " cannot be read.", nameof(type));
            }
        }

        /// <summary>
        /// Reads consecutive values of the given types from the start of CAN29 data.
        /// </summary>
        /// <param name="data">The message data.</param>
        /// <param name="types">The types of the values in their order (see <see cref="ConvertCan29Data(byte[], int, Type)"/>).</param>
        /// <returns>The values, boxed as the given types.</returns>
        public static object[] ConvertCan29Data(byte[] data, Type[] types)
        {
            object[] values = new object[types.Length];
            List<byte> readBytes = new List<byte>();
            for (int i = 0; i < types.Length; i++)
            {
                values[i] = ConvertCan29Data(data, readBytes.Count, types[i]);
                Append(readBytes, values[i]);
            }

            return values;
        }

        /// <summary>
        /// Builds CAN29 data from values, each encoded by its runtime type: byte and sbyte 1 byte, short and ushort 2,
        /// int, uint and float 4, long, ulong and double 8 (big-endian), byte[] as is, string as ASCII ending in a 0 byte,
        /// an enum as its underlying type.
        /// </summary>
        /// <param name="values">The values in wire order.</param>
        /// <returns>The data bytes.</returns>
        /// <exception cref="ArgumentException">A value is null or of an unsupported type.</exception>
        public static byte[] ConvertCan29Data(params object[] values)
        {
            List<byte> data = new List<byte>();
            foreach (object value in values)
            {
                Append(data, value);
            }

            return data.ToArray();
        }

        private static void Append(List<byte> data, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value), "A null value cannot be sent as CAN29 data.");
            }

            byte[] bytes = value as byte[];
            if (bytes != null)
            {
                data.AddRange(bytes);
                return;
            }

            string text = value as string;
            if (text != null)
            {
                data.AddRange(Encoding.ASCII.GetBytes(text));
                data.Add(0);
                return;
            }

            Type type = value.GetType();
            if (type.IsEnum)
            {
                Append(data, Convert.ChangeType(value, Enum.GetUnderlyingType(type)));
                return;
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                    data.Add((byte)value);
                    break;
                case TypeCode.SByte:
                    data.Add(unchecked((byte)(sbyte)value));
                    break;
                case TypeCode.Int16:
                    AppendBigEndian(data, unchecked((ulong)(short)value), 2);
                    break;
                case TypeCode.UInt16:
                    AppendBigEndian(data, (ushort)value, 2);
                    break;
                case TypeCode.Int32:
                    AppendBigEndian(data, unchecked((ulong)(int)value), 4);
                    break;
                case TypeCode.UInt32:
                    AppendBigEndian(data, (uint)value, 4);
                    break;
                case TypeCode.Int64:
                    AppendBigEndian(data, unchecked((ulong)(long)value), 8);
                    break;
                case TypeCode.UInt64:
                    AppendBigEndian(data, (ulong)value, 8);
                    break;
                case TypeCode.Single:
                    AppendBigEndian(data, unchecked((uint)BitConverter.ToInt32(BitConverter.GetBytes((float)value), 0)), 4);
                    break;
                case TypeCode.Double:
                    AppendBigEndian(data, unchecked((ulong)BitConverter.DoubleToInt64Bits((double)value)), 8);
                    break;
                default:
                    throw new ArgumentException("A value of type " + type.FullName + " cannot be sent as CAN29 data.", nameof(value));
            }
        }

        private static void AppendBigEndian(List<byte> data, ulong value, int size)
        {
            for (int shift = (size - 1) * 8; shift >= 0; shift -= 8)
            {
                data.Add((byte)(value >> shift));
            }
        }

        private static ulong ReadBigEndian(byte[] data, int startIndex, int size)
        {
            if (startIndex < 0 || startIndex + size > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(startIndex), "The CAN29 data holds no " + size + " bytes at index " + startIndex + ".");
            }

            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                value = (value << 8) | data[startIndex + i];
            }

            return value;
        }
    }
}
