/*
 * Writes one small DICOM Part 10 file per call into a temp folder made once per run. Files are
 * named by SOP UID, so writing the same UID again overwrites the file. Write lays down the
 * preamble, the transfer-syntax element, then the image keys in ascending tag order through
 * Element. Element encodes each key as explicit or implicit VR; only the meta element is always
 * explicit, while the rest follow the implicitVR flag.
 */
using System.IO;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Writes minimal DICOM Part 10 files: the meta group, a referenced-image sequence of undefined
    /// length, and the keys that the archive indexes.
    /// </summary>
    internal static class DicomFiles
    {
        public static readonly string Folder = Directory.CreateTempSubdirectory("dicom").FullName;

        public static string Write(string patientID, string studyUID, string seriesUID, string sopUID, string modality, bool implicitVR = false)
        {
            var fileName = Path.Combine(Folder, sopUID + ".dcm");
            using (var writer = new BinaryWriter(File.Create(fileName)))
            {
                // 128 zero bytes of preamble, then the DICM prefix, as Part 10 requires.
                writer.Write(new byte[128]);
                writer.Write(Encoding.ASCII.GetBytes("DICM"));
                // The transfer syntax UID chosen here matches the implicitVR flag the later
                // elements follow.
                Element(writer, 0x0002, 0x0010, "UI", implicitVR ? "1.2.840.10008.1.2" : "1.2.840.10008.1.2.1", true);
                Element(writer, 0x0008, 0x0018, "UI", sopUID, !implicitVR);
                Element(writer, 0x0008, 0x0060, "CS", modality, !implicitVR);
                Element(writer, 0x0008, 0x1140, "SQ", null, !implicitVR);
                // BinaryWriter is little-endian, so this uint lands as group FFFE then element
                // E000, and likewise for the delimiters below.
                writer.Write(0xE000FFFEu); // item of undefined length
                writer.Write(0xFFFFFFFFu);
                Element(writer, 0x0008, 0x1155, "UI", "1.2.3.9", !implicitVR);
                writer.Write(0xE00DFFFEu); // item delimitation
                writer.Write(0u);
                writer.Write(0xE0DDFFFEu); // sequence delimitation
                writer.Write(0u);
                Element(writer, 0x0010, 0x0010, "PN", "Test^" + patientID, !implicitVR);
                Element(writer, 0x0010, 0x0020, "LO", patientID, !implicitVR);
                Element(writer, 0x0020, 0x000D, "UI", studyUID, !implicitVR);
                Element(writer, 0x0020, 0x000E, "UI", seriesUID, !implicitVR);
            }
            return fileName;
        }

        /// <summary>
        /// Writes one element; a null value starts a sequence of undefined length.
        /// </summary>
        private static void Element(BinaryWriter writer, ushort group, ushort element, string vr, string value, bool explicitVR)
        {
            var bytes = value == null ? null : Encoding.ASCII.GetBytes(value.Length % 2 == 0 ? value : value + (vr == "UI" ? "\0" : " "));
            var length = bytes == null ? 0xFFFFFFFF : (uint) bytes.Length;
            writer.Write(group);
            writer.Write(element);
            if (explicitVR)
            {
                writer.Write(Encoding.ASCII.GetBytes(vr));
                // Explicit SQ takes two reserved zero bytes and a 4-byte length; other explicit
                // VRs take a 2-byte length, and implicit VR writes only the 4-byte length.
                if (vr == "SQ")
                {
                    writer.Write((ushort) 0);
                    writer.Write(length);
                }
                else writer.Write((ushort) length);
            }
            else writer.Write(length);
            if (bytes != null) writer.Write(bytes);
        }
    }
}
