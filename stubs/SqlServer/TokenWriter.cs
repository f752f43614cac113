// Writes the tokens of a TDS reply: ENVCHANGE, COLMETADATA column and type info, values of
// INTN, FLTN, BITN, DATETIMN and NVARCHAR, ERROR and DONE/DONEPROC.
using System.Globalization;
using System.Text;

namespace SqlServer;

class TokenWriter
{
    // SQL_Latin1_General_CP1_CI_AS: the collation of the client's varchar parameters and of NVARCHAR columns.
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly MemoryStream buffer = new MemoryStream();

    public byte[] ToArray() => buffer.ToArray();
    public void Byte(byte b) => buffer.WriteByte(b);
    public void Bytes(byte[] bytes) => buffer.Write(bytes);
    public void UInt16(int i) => Bytes(BitConverter.GetBytes((ushort)i));
    public void UInt32(uint i) => Bytes(BitConverter.GetBytes(i));
    public void BigEndian16(int i) { Byte((byte)(i >> 8)); Byte((byte)i); }

    public void BVarChar(string s)
    {
        Byte((byte)s.Length);
        Bytes(Encoding.Unicode.GetBytes(s));
    }

    // ENVCHANGE: text values carry their length in characters, binary ones in bytes.
    public void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool bText)
    {
        Byte(0xE3);
        UInt16(3 + newValue.Length + oldValue.Length);
        Byte(type);
        Byte((byte)(bText ? newValue.Length / 2 : newValue.Length));
        Bytes(newValue);
        Byte((byte)(bText ? oldValue.Length / 2 : oldValue.Length));
        Bytes(oldValue);
    }

    // The user type, flags (nullable) and TYPE_INFO of a column or return value; a name when given.
    public void Column(string sName, Type type)
    {
        UInt32(0);
        UInt16(0x0001);
        // Types are mapped coarsely here. smallint goes out as a 4-byte INTN, decimal as an 8-byte
        // FLTN, and any other type as NVARCHAR(4000). SQL Server sends each column's own type,
        // length, precision and scale.
        if (type == typeof(short) || type == typeof(int)) { Byte(0x26); Byte(4); }
        else if (type == typeof(long)) { Byte(0x26); Byte(8); }
        else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal)) { Byte(0x6D); Byte(8); }
        else if (type == typeof(bool)) { Byte(0x68); Byte(1); }
        else if (type == typeof(DateTime)) { Byte(0x6F); Byte(8); }
        else { Byte(0xE7); UInt16(8000); Bytes(Collation); }
        if (sName != null) BVarChar(sName);
    }

    public void Value(Type type, object value)
    {
        bool bNull = value == null || value is DBNull;
        if (type == typeof(short) || type == typeof(int))
        {
            Byte((byte)(bNull ? 0 : 4));
            if (!bNull) Bytes(BitConverter.GetBytes(Convert.ToInt32(value)));
        }
        else if (type == typeof(long))
        {
            Byte((byte)(bNull ? 0 : 8));
            if (!bNull) Bytes(BitConverter.GetBytes((long)value));
        }
        else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
        {
            Byte((byte)(bNull ? 0 : 8));
            if (!bNull) Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
        }
        else if (type == typeof(bool))
        {
            Byte((byte)(bNull ? 0 : 1));
            if (!bNull) Byte((byte)((bool)value ? 1 : 0));
        }
        else if (type == typeof(DateTime))
        {
            Byte((byte)(bNull ? 0 : 8));
            if (bNull) return;
            // Days since 1900-01-01 and the time of day in 1/300 seconds.
            var dt = (DateTime)value;
            Bytes(BitConverter.GetBytes((dt.Date - new DateTime(1900, 1, 1)).Days));
            UInt32((uint)Math.Min(Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3), 300 * 86400 - 1));
        }
        else if (bNull)
            UInt16(0xFFFF);
        else
        {
            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            UInt16(text.Length);
            Bytes(text);
        }
    }

    public void Error(string sMessage)
    {
        byte[] message = Encoding.Unicode.GetBytes(sMessage.Length > 4000 ? sMessage.Substring(0, 4000) : sMessage);
        Byte(0xAA);
        UInt16(4 + 1 + 1 + 2 + message.Length + 1 + 1 + 4);
        UInt32(50000);
        Byte(1);
        Byte(16);
        UInt16(message.Length / 2);
        Bytes(message);
        Byte(0);
        Byte(0);
        UInt32(1);
    }

    public void Done(byte token, ushort status, long iRows)
    {
        Byte(token);
        UInt16(status);
        UInt16(0);
        Bytes(BitConverter.GetBytes(iRows));
    }
}
