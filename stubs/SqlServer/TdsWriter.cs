// Part of the SQL Server stand-in: writes the tokens of a TDS 7.4 reply.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Builds one reply in memory, little-endian except for UInt16BE. Program passes the bytes to
    /// Send, which splits them into packets. Only a handful of TDS types are written.
    /// </summary>
    internal class TdsWriter
    {
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter w;

        public TdsWriter() { w = new BinaryWriter(buffer); }

        public byte[] ToArray() { w.Flush(); return buffer.ToArray(); }

        public TdsWriter Byte(byte b) { w.Write(b); return this; }
        public TdsWriter Bytes(byte[] b) { w.Write(b); return this; }
        public TdsWriter UInt16(ushort v) { w.Write(v); return this; }
        public TdsWriter Int32(int v) { w.Write(v); return this; }
        public TdsWriter UInt16BE(int v) { w.Write((byte)(v >> 8)); w.Write((byte)v); return this; }

        public static byte[] BVarChar(string s)
        {
            byte[] text = Encoding.Unicode.GetBytes(s);
            byte[] result = new byte[text.Length + 1];
            result[0] = (byte)s.Length;
            Array.Copy(text, 0, result, 1, text.Length);
            return result;
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3).UInt16((ushort)(1 + newValue.Length + oldValue.Length)).Byte(type).Bytes(newValue).Bytes(oldValue);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
        public void Done(byte token, ushort status, long rowCount)
        {
            Byte(token).UInt16(status).UInt16(0);
            w.Write(rowCount);
        }

        public void Error(string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = BVarChar("localhost");
            Byte(0xAA).UInt16((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
            Int32(50000).Byte(1).Byte(16).UInt16((ushort)message.Length).Bytes(text).Bytes(server).Byte(0).Int32(1);
        }

        public void TypeInfo(Type t)
        {
            // Any other type, including text of any length, is declared nvarchar(max). Integers
            // narrower than long are declared int, whatever the column's declared type.
            if (t == typeof(Guid)) Byte(0x24).Byte(16);
            else if (t == typeof(DateTime)) Byte(0x6F).Byte(8);
            else if (t == typeof(long)) Byte(0x26).Byte(8);
            else if (t == typeof(int) || t == typeof(short) || t == typeof(byte)) Byte(0x26).Byte(4);
            else if (t == typeof(bool)) Byte(0x68).Byte(1);
            else if (t == typeof(double) || t == typeof(float) || t == typeof(decimal)) Byte(0x6D).Byte(8);
            else if (t == typeof(byte[])) Byte(0xA5).UInt16(0xFFFF);
            else Byte(0xE7).UInt16(0xFFFF).Bytes(Collation);
        }

        public void Value(Type t, object v)
        {
            bool isNull = v == null || v is DBNull;
            if (t == typeof(Guid))
            {
                if (isNull) Byte(0); else Byte(16).Bytes((v is Guid ? (Guid)v : new Guid(v.ToString())).ToByteArray());
            }
            else if (t == typeof(DateTime))
            {
                if (isNull) { Byte(0); return; }
                DateTime dt = v is DateTime ? (DateTime)v : DateTime.Parse(v.ToString());
                Byte(8).Int32((dt.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 3 / 10));
            }
            else if (t == typeof(long))
            {
                if (isNull) Byte(0); else { Byte(8); w.Write(Convert.ToInt64(v)); }
            }
            else if (t == typeof(int) || t == typeof(short) || t == typeof(byte))
            {
                if (isNull) Byte(0); else Byte(4).Int32(Convert.ToInt32(v));
            }
            else if (t == typeof(bool))
            {
                if (isNull) Byte(0); else Byte(1).Byte(Convert.ToBoolean(v) ? (byte)1 : (byte)0);
            }
            else if (t == typeof(double) || t == typeof(float) || t == typeof(decimal))
            {
                // Decimals go out as 8-byte floats, not as SQL Server's decimal type, so precision
                // beyond a double's is lost.
                if (isNull) Byte(0); else { Byte(8); w.Write(Convert.ToDouble(v)); }
            }
            else Plp(isNull ? null : v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v)));
        }

        private void Plp(byte[] data)
        {
            if (data == null) { w.Write(ulong.MaxValue); return; }
            w.Write((ulong)data.Length);
            if (data.Length > 0) { w.Write((uint)data.Length); w.Write(data); }
            w.Write(0u);
        }
    }
}
