namespace BELROREL.DICOM
{
    /// <summary>
    /// The keys of a find: a non-empty value filters on the element, an empty one asks for it back.
    /// </summary>
    public class QueryCriteria : DicomDataSetHolder
    {
        /// <summary>
        /// Asks for the element back without filtering on it.
        /// </summary>
        /// <returns>the element's tag</returns>
        public uint Add(ushort group, ushort element)
        {
            var tag = (uint) (group << 16 | element);
            SetString(tag, "");
            return tag;
        }

        public void SetString(ushort group, ushort element, string value)
        {
            SetString((uint) (group << 16 | element), value);
        }

        public void SetUINT32(ushort group, ushort element, uint value)
        {
            SetString(group, element, value.ToString());
        }
    }
}
