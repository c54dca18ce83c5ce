using System.Collections.Generic;

namespace BELROREL.DICOM
{
    /// <summary>
    /// A DICOM data set as text: each element's value by its tag (group in the high 16 bits),
    /// as a find returns it.
    /// </summary>
    public class DicomDataSetHolder
    {
        public Dictionary<uint, string> Elements { get; } = new Dictionary<uint, string>();

        /// <summary>
        /// The element's value; null when the data set does not hold the tag.
        /// </summary>
        public string GetString(uint tag)
        {
            return Elements.TryGetValue(tag, out var value) ? value : null;
        }

        public void SetString(uint tag, string value)
        {
            Elements[tag] = value;
        }
    }
}
