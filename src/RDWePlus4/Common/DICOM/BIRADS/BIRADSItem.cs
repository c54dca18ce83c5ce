namespace RDWePlus4.Common.DICOM.BIRADS
{
    /// <summary>
    /// A study's BI-RADS assessment category; -1 when it has none.
    /// </summary>
    public class BIRADSItem
    {
        public int Category { get; set; } = -1;
    }
}
