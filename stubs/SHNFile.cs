// Replaces the SHN library: a small reader of the SHN data format that fills a DataTable with one
// column per SHN column and one row per record.
using System;
using System.Data;
using System.IO;
using System.Text;

namespace SHN
{
    public class SHNFile
    {
        readonly string Path;
        public Encoding SHNEncoding = Encoding.ASCII;
        public DataTable Table = new DataTable();

        public SHNFile(string Path)
        {
            // Callers name paths as on Windows, where a backslash separates folders.
            this.Path = Path.Replace('\\', System.IO.Path.DirectorySeparatorChar);
        }

        public void Read()
        {
            using (BinaryReader File = new BinaryReader(System.IO.File.OpenRead(Path)))
            {
                File.ReadBytes(32);
                byte[] Body = File.ReadBytes(File.ReadInt32() - 36);
                Decrypt(Body);

                using (BinaryReader Data = new BinaryReader(new MemoryStream(Body)))
                {
                    Data.ReadUInt32();
                    uint RecordCount = Data.ReadUInt32();
                    Data.ReadUInt32();
                    uint ColumnCount = Data.ReadUInt32();

                    uint[] Types = new uint[ColumnCount];
                    int[] Lengths = new int[ColumnCount];
                    for (int Column = 0; Column < ColumnCount; Column++)
                    {
                        string Name = CutAtZero(Data.ReadBytes(48));
                        Types[Column] = Data.ReadUInt32();
                        Lengths[Column] = Data.ReadInt32();
                        Table.Columns.Add(Name, typeof(object));
                    }

                    for (uint Record = 0; Record < RecordCount; Record++)
                    {
                        Data.ReadUInt16();
                        object[] Values = new object[ColumnCount];
                        for (int Column = 0; Column < ColumnCount; Column++)
                            Values[Column] = ReadValue(Data, Types[Column], Lengths[Column]);

                        Table.Rows.Add(Values);
                    }
                }
            }
        }

        /// <summary>
        /// The format's own encryption, which is its own inverse.
        /// </summary>
        static void Decrypt(byte[] Body)
        {
            byte Key = (byte)Body.Length;
            for (int i = Body.Length - 1; i >= 0; i--)
            {
                Body[i] ^= Key;
                Key = (byte)(((i & 0x0F) + 0x55) ^ (i * 11) ^ Key ^ 0xAA);
            }
        }

        object ReadValue(BinaryReader Data, uint Type, int Length)
        {
            switch (Type)
            {
                case 1: case 12: case 16: return Data.ReadByte();
                case 2: return Data.ReadUInt16();
                case 3: case 11: case 18: case 27: return Data.ReadUInt32();
                case 5: return Data.ReadSingle();
                case 13: case 21: return Data.ReadInt16();
                case 20: return Data.ReadSByte();
                case 22: return Data.ReadInt32();
                case 9: case 24: return CutAtZero(Data.ReadBytes(Length));
                case 26:
                    {
                        MemoryStream Bytes = new MemoryStream();
                        for (byte Next = Data.ReadByte(); Next != 0; Next = Data.ReadByte())
                            Bytes.WriteByte(Next);

                        return SHNEncoding.GetString(Bytes.ToArray());
                    }
                default: throw new InvalidDataException(String.Format("SHN column type {0} is unknown.", Type));
            }
        }

        string CutAtZero(byte[] Bytes)
        {
            int End = Array.IndexOf(Bytes, (byte)0);
            return SHNEncoding.GetString(Bytes, 0, End < 0 ? Bytes.Length : End);
        }
    }
}
