using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PPACS
{
    /// <summary>
    /// Reads the text values of a DICOM Part 10 file's top-level elements, in explicit or implicit
    /// VR little endian; sequences and long values are skipped.
    /// </summary>
    public class DicomFile
    {
        private const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";

        private readonly BinaryReader reader;
        private readonly Dictionary<uint, string> values = new Dictionary<uint, string>();

        private DicomFile(BinaryReader reader)
        {
            this.reader = reader;
        }

        /// <returns>the values by tag (group in the high 16 bits)</returns>
        public static Dictionary<uint, string> Read(string fileName)
        {
            using (var reader = new BinaryReader(File.OpenRead(fileName)))
            {
                reader.BaseStream.Seek(128, SeekOrigin.Begin);
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM")
                    throw new InvalidDataException($"{fileName} is not a DICOM file");
                var file = new DicomFile(reader);
                file.ReadElements(file.values);
                return file.values;
            }
        }

        /// <summary>
        /// Reads elements up to the end of the file or of the item; values go into the given
        /// dictionary, or nowhere when it is null.
        /// </summary>
        private void ReadElements(Dictionary<uint, string> into)
        {
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var tag = ReadTag();
                if (tag == 0xFFFEE00D) // item delimitation
                {
                    reader.ReadUInt32();
                    return;
                }
                uint length;
                string vr = null;
                var explicitVR = tag >> 16 == 0x0002 || values.GetValueOrDefault(0x00020010u) != ImplicitVRLittleEndian;
                if (explicitVR)
                {
                    vr = Encoding.ASCII.GetString(reader.ReadBytes(2));
                    if ("OB OD OF OL OV OW SQ SV UC UN UR UT UV".Contains(vr))
                    {
                        reader.ReadUInt16();
                        length = reader.ReadUInt32();
                    }
                    else length = reader.ReadUInt16();
                }
                else length = reader.ReadUInt32();

                if (length == 0xFFFFFFFF) SkipItems();
                else if (into != null && vr != "SQ" && length <= 1024)
                    into[tag] = Encoding.UTF8.GetString(reader.ReadBytes((int) length)).TrimEnd('\0', ' ');
                else reader.BaseStream.Seek(length, SeekOrigin.Current);
            }
        }

        /// <summary>
        /// Skips the items of a value of undefined length, up to its sequence delimitation.
        /// </summary>
        private void SkipItems()
        {
            while (true)
            {
                var tag = ReadTag();
                var length = reader.ReadUInt32();
                if (tag == 0xFFFEE0DD) return;
                if (length == 0xFFFFFFFF) ReadElements(null);
                else reader.BaseStream.Seek(length, SeekOrigin.Current);
            }
        }

        private uint ReadTag()
        {
            return (uint) reader.ReadUInt16() << 16 | reader.ReadUInt16();
        }
    }
}
