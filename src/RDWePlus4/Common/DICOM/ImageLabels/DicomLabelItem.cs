namespace RDWePlus4.Common.DICOM.ImageLabels
{
    public enum LabelType
    {
        STRING,
        BIRADS
    }

    /// <summary>
    /// One label of a study or patient, written TYPE:text.
    /// </summary>
    public class DicomLabelItem
    {
        public DicomLabelItem(LabelType type, string text)
        {
            Type = type;
            Text = text;
        }

        public LabelType Type { get; }

        public string Text { get; }

        public override string ToString()
        {
            return $"{Type}:{Text}";
        }
    }
}
