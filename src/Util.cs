using System;
using System.Collections.Generic;
using System.Text;
using System.Net;

namespace VersaUSB
{
    /// <summary>
    /// Conversion and checksum helpers. The encoding helpers use the system default ANSI code page
    /// unless ASCII is named.
    /// </summary>
    internal class Util
    {
        /// <summary>
        /// Both epochs are built with the local zone offset in effect when the type is first
        /// loaded. The UTC value is derived back from the local one so the two round-trip through
        /// the same conversion.
        /// </summary>
        public static readonly DateTime UnixEpochLocal = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
        public static readonly DateTime UnixEpochUTC = TimeZone.CurrentTimeZone.ToUniversalTime(UnixEpochLocal);
        public static string NewLine = Environment.NewLine;
        /// <summary>
        /// Converts a byte array in string format to its equivalent byte array representation.
        /// For example: "010203040B" => {0x01,0x02,0x03,0x04,0x0B}
        /// </summary>
        /// <param name="hex">byte array as string</param>
        /// <returns>actual value</returns>
        public static byte[] hex2bytes(string hex)
        {
            // convert all to UPPER CASE first 
            StringBuilder sb = new StringBuilder(hex.ToUpper());

            // if '0X' is at the beginning, get rid of it.
            if (sb[0].Equals('0'))
            {
                // This reads index 1, so a one-character string like "0" throws IndexOutOfRange
                // before the length check; an empty string throws at index 0.
                if (sb[1].Equals('X'))
                {
                    sb.Remove(0, 2);
                }
            }

            /* 
             * Now, we need to make sure the resulting string is of even length.
             * If not, we cannot create the byte array to hold its value.
             */
            if (sb.Length % 2 != 0)
            {
                // Odd length is checked after any "0X" is stripped. For example "0x123" leaves
                // "123" and is rejected.
                throw new ArgumentException("Invalid Hex String");
            }

            // each byte is represented with two characters in string format
            byte[] bytes = new byte[sb.Length / 2];
            try
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    int j = i * 2;
                    // Convert.ToByte with base 16 throws FormatException on a non-hex pair. For
                    // example "0G" is rewrapped as ArgumentException so callers see one exception
                    // type.
                    bytes[i] = Convert.ToByte(sb.ToString(j, 2), 16);
                }//for
            }
            catch (FormatException fe)
            {
                throw new ArgumentException("Invalid Hex String", fe);
            }
            return bytes;
        }

        /// <summary>
        /// convert the bytes to hex string, not included "0x".
        /// </summary>
        /// <param name="bytes">specified byte array</param>
        /// <returns>result string</returns>
        public static string bytes2hex(byte[] bytes)
        {
            // bytes.Length is read before the null check in the four-argument overload, so a null
            // array throws here instead of returning an empty string.
            return bytes2hex(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Converts the given byte array to its hex string representation
        /// </summary>
        /// <param name="bytes">Byte array to convert</param>
        /// <param name="prepend0x">Prepend a 0x prefix to each byte in the hex string</param>
        /// <returns>The hex string respresentation of the given byte array</returns>
        public static string bytes2hex(byte[] bytes, bool prepend0x)
        {
            return bytes2hex(bytes, 0, bytes.Length, prepend0x);
        }

        /// <summary>
        /// convert the bytes to hex string, not included "0x", from specified offset to specified length.
        /// </summary>
        /// <param name="bytes">specified byte array</param>
        /// <param name="offset">start position</param>
        /// <param name="length">end position</param>
        /// <returns>result string</returns>
        public static string bytes2hex(byte[] bytes, int offset, int length)
        {
            // length is treated as an end index, not a count. The loop runs from offset up to
            // length, so offset 2 with length 4 converts only bytes 2 and 3.
            return bytes2hex(bytes, offset, length, false);
        }

        /// <summary>
        /// Converts the given byte array within its start and end positions into a string
        /// containing its hex equivolent
        /// </summary>
        /// <param name="bytes">Byte array to convert</param>
        /// <param name="offset">Starting position for conversion</param>
        /// <param name="length">End point for byte array conversion</param>
        /// <param name="prepend0x">Prepend a 0x prefix to each byte in the hex string</param>
        /// <returns>The hex string respresentation of the given byte array</returns>
        public static string bytes2hex(byte[] bytes, int offset, int length, bool prepend0x)
        {
            //If bytes it null, return empty string
            if (bytes == null)
            {
                return String.Empty;
            }

            //Created stringbuilder to store string
            StringBuilder sb = new StringBuilder();

            //Append hex bytes to string literal
            for (int i = offset; i < length; i++)
            {
                if (prepend0x)
                {
                    // Each byte gets a leading space as well, so {0x01,0x0B} becomes " 0x01 0x0B".
                    sb.Append(" 0x");
                }
                sb.Append(bytes[i].ToString("X2"));
            }

            return sb.ToString();
        }

        public static byte[] CombineBytes(byte[] buffer1, byte[] buffer2)
        {
            byte[] combined = new byte[buffer1.Length + buffer2.Length];
            Buffer.BlockCopy(buffer1, 0, combined, 0, buffer1.Length);
            Buffer.BlockCopy(buffer2, 0, combined, buffer1.Length, buffer2.Length);

            return combined;
        }

        public static bool BytesAreSame(byte[] buf1, byte[] buf2)
        {
            if (buf1.Length != buf2.Length)
            {
                return false;
            }

            for (int i = 0; i < buf1.Length; i++)
            {
                if (buf1[i] != buf2[i])
                {
                    return false;
                }
            }

            return true;
        }

        public static byte[] ReverseBytes(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }
            // The array is reversed in place and the same array is returned, so the caller's
            // buffer changes too.
            Array.Reverse(bytes);
            return bytes;
        }

        public static byte[] string2bytes(string str)
        {
            return System.Text.Encoding.Default.GetBytes(str);
        }

        public static string bytes2string(byte[] bytes)
        {
            return System.Text.Encoding.Default.GetString(bytes);
        }

        public static string string2hex(string str)
        {
            StringBuilder retVal = new StringBuilder();
            char[] array = str.ToCharArray();
            foreach (char c in array)
            {
                // Casting a char to byte keeps only the low 8 bits, so characters above U+00FF
                // lose their high byte.
                retVal.Append(((byte)c).ToString("X2"));
            }
            return retVal.ToString();
        }

        

        /// <summary>
        /// Folds length bytes, starting at index, into crc. A checksum over several buffers can be
        /// built by passing the previous result back in.
        /// </summary>
        public static ushort calcCRC(ushort crc, byte[] buffer, int index, int length)
        {
            byte data;

            for (int i = 0; i < length; i++)
            {
                data = buffer[(i + index)];
                crc = calcCRC(crc, data);
            }

            return crc;
        }

        public static ushort calcCRC(ushort crc, byte data)
        {
            // Processes the low nibble and then the high nibble of data, shifting crc right 4 bits
            // each time. 4225 is 0x1081, the per-nibble table value for the input nibble tmp.
            ushort tmp = (ushort)((crc ^ data) & 0x0F);
            crc = (ushort)((crc >> 4) ^ (tmp * 4225));
            tmp = (ushort)((crc ^ (data >> 4)) & 0x0F);
            crc = (ushort)((crc >> 4) ^ (tmp * 4225));

            return crc;
        }

        public static uint TimeToUnix(DateTime time)
        {
            // Times before the epoch go negative and wrap when cast to uint; fractional seconds
            // are dropped.
            return (uint)TimeZone.CurrentTimeZone.ToUniversalTime(time).Subtract(UnixEpochUTC).TotalSeconds;
        }

        public static DateTime UnixToTime(uint xtime)
        {
            return TimeZone.CurrentTimeZone.ToLocalTime(UnixEpochUTC.AddSeconds(xtime));
        }

        public static object bytes2object(byte[] bytes, Type t)
        {
            object retval = null;

            if (bytes == null)
            {
                return retval;
            }

            switch (t.Name)
            {
                case "Byte":
                    // Each fixed-size case reads from offset 0 and throws if bytes is shorter than
                    // the type, for example fewer than 4 bytes for Int32. Extra bytes are ignored.
                    retval = bytes[0];
                    break;
                case "Byte[]": //article message payload
                    retval = bytes;
                    break;
                case "Int16":
                    retval = BitConverter.ToInt16(bytes, 0);
                    break;
                case "UInt16":
                    retval = BitConverter.ToUInt16(bytes, 0);
                    break;
                case "Int32":
                    retval = BitConverter.ToInt32(bytes, 0);
                    break;
                case "UInt32":
                    retval = BitConverter.ToUInt32(bytes, 0);
                    break;
                case "Int64":
                    retval = BitConverter.ToInt64(bytes, 0);
                    break;
                case "UInt64":
                    retval = BitConverter.ToUInt64(bytes, 0);
                    break;
                case "String":
                    // This decodes as ASCII while object2bytes encodes with the default code page,
                    // so non-ASCII text does not round-trip.
                    retval = Encoding.ASCII.GetString(bytes);
                    break;
                case "Boolean":
                    retval = BitConverter.ToBoolean(bytes, 0);
                    break;
                case "DateTime":
                    UInt32 temp = BitConverter.ToUInt32(bytes, 0);
                    retval = Util.UnixToTime(temp);
                    break;
                case "TimeSpan":
                    UInt32 time = BitConverter.ToUInt32(bytes, 0);
                    retval = new TimeSpan(0, 0, (int)time);
                    break;
                case "IPAddress":
                    // Turn into forward order, in a copy so the caller's buffer is left as it was
                    bytes = (byte[])bytes.Clone();
                    Array.Reverse(bytes);
                    retval = new IPAddress(bytes);
                    break;
                // A Nullable type reports the name "Nullable`1", so this case, and the same one in
                // object2string, never matches and falls through to default.
                case "Nullable"://special Null value passed into a Nullable Field
                    break;
                default:
                    retval = null; //Not Handled
                    break;
            }

            return retval;
        }

        public static byte[] object2bytes(object value)
        {
            byte[] retval;

            if (value == null)
            {
                return new byte[0];
            }

            switch (value.GetType().Name)
            {
                case "Byte":
                    retval = new byte[] { (byte)value };
                    break;
                case "Byte[]": //article message payload
                    // The caller's array itself is returned, not a copy.
                    retval = (byte[])value;
                    break;
                case "Int16":
                    retval = BitConverter.GetBytes((Int16)value);
                    break;
                case "UInt16":
                    retval = BitConverter.GetBytes((UInt16)value);
                    break;
                case "Int32":
                    retval = BitConverter.GetBytes((Int32)value);
                    break;
                case "UInt32":
                    retval = BitConverter.GetBytes((UInt32)value);
                    break;
                case "Int64":
                    retval = BitConverter.GetBytes((Int64)value);
                    break;
                case "UInt64":
                    retval = BitConverter.GetBytes((UInt64)value);
                    break;
                case "String":
                    //string may have 0x0000 format, all those will be converted to bytes.
                    if (((string)value).ToUpper().StartsWith("0X"))
                    {
                        retval = hex2bytes((string)value);
                    }
                    else
                    {
                        retval = System.Text.Encoding.Default.GetBytes((string)value);
                    }
                    break;
                case "Boolean":
                    retval = BitConverter.GetBytes((Boolean)value);
                    break;
                case "DateTime":
                    retval = BitConverter.GetBytes(TimeToUnix((DateTime)value));
                    break;
                case "TimeSpan":
                    TimeSpan time = (TimeSpan)value;
                    // Fractions of a second are truncated; spans over uint range or negative spans
                    // wrap.
                    retval = BitConverter.GetBytes((UInt32)time.TotalSeconds);
                    break;
                case "IPAddress":
                    retval = (value as IPAddress).GetAddressBytes();
                    Array.Reverse(retval);
                    break;
                default:
                    retval = new byte[0];
                    break;
            }

            return retval;
        }

        /// <summary>
        /// Reinterprets a value between a signed type and its unsigned twin of the same width,
        /// without range checks. For example (UInt16)0xFFFF becomes (Int16)-1. Unlisted pairs
        /// return value unchanged. value must not be null.
        /// </summary>
        public static object object2object(object value, Type toType)
        {
            //First, get incoming type from value
            string fromType = value.GetType().Name;
            switch (toType.Name)
            {
                case "Int16":
                    if (fromType == "UInt16")
                    {
                        return (Int16)(UInt16)value;
                    }
                    break;
                case "UInt16":
                    if (fromType == "Int16")
                    {
                        return (UInt16)(Int16)value;
                    }
                    break;
                case "Int32":
                    if (fromType == "UInt32")
                    {
                        return (Int32)(UInt32)value;
                    }
                    break;
                case "UInt32":
                    if (fromType == "Int32")
                    {
                        return (UInt32)(Int32)value;
                    }
                    break;
                case "Int64":
                    if (fromType == "UInt64")
                    {
                        return (Int64)(UInt64)value;
                    }
                    break;
                case "UInt64":
                    if(fromType == "Int64")
                    {
                        return (UInt64)(Int64)value;
                    }
                    break;
                case "String":
                    if (fromType == "IPAddress")
                    {
                        return value.ToString();
                    }
                    else if (fromType == "Byte[]")
                    {
                        return Util.bytes2hex(value as byte[]);
                    }
                    break;
                case "IPAddress":
                    if (fromType == "String")
                    {
                        return IPAddress.Parse(value as String);
                    }
                    break;
                case "Byte[]":
                    if (fromType == "String")
                    {
                        return Util.hex2bytes(value as String);
                    }
                    break;
                default:
                    return value;
            }
            return value;
        }

        public static string object2string(object value)
        {
            //If value is null, return that
            if (value == null)
            {
                return "NULL";
            }

            string retval;

            switch (value.GetType().Name)
            {
                case "Byte[]":
                    retval = Util.bytes2hex((byte[])value);
                    break;
                case "DateTime":
                    DateTime dt = (DateTime)value;
                    // The value is first converted to UTC, so a DateTime whose Kind is Unspecified
                    // is treated as local time.
                    retval = dt.ToUniversalTime().ToString("yyyy/MM/dd HH:mm:ss UTC");
                    break;
                case "Nullable":
                    retval = "NULL";
                    break;
                default:
                    retval = value.ToString();
                    break;
            }

            return retval;
        }
    }
}
