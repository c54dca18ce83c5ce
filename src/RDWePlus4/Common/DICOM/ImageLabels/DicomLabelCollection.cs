using System;
using System.Collections.Generic;
using RDWePlus4.Common.DICOM.BIRADS;

namespace RDWePlus4.Common.DICOM.ImageLabels
{
    /// <summary>
    /// The labels of a (0008,0061) value: items split by \, each TYPE:text. It holds at most one
    /// BIRADS item.
    /// </summary>
    public class DicomLabelCollection
    {
        private readonly List<DicomLabelItem> items = new List<DicomLabelItem>();

        public DicomLabelCollection(string labels)
        {
            if (string.IsNullOrEmpty(labels)) return;
            foreach (var label in labels.Split('\\'))
            {
                var parts = label.Split(':', 2);
                items.Add(new DicomLabelItem(Enum.Parse<LabelType>(parts[0]), parts[1]));
            }
        }

        public void Add(DicomLabelItem item)
        {
            items.Add(item);
        }

        /// <summary>
        /// Whether an item of the same type and text is held.
        /// </summary>
        public bool Contains(DicomLabelItem item)
        {
            return items.Exists(held => held.Type == item.Type && held.Text == item.Text);
        }

        public void RemoveType(LabelType type)
        {
            items.RemoveAll(item => item.Type == type);
        }

        public bool ExistBIRADS()
        {
            return items.Exists(item => item.Type == LabelType.BIRADS);
        }

        /// <summary>
        /// Replaces the BIRADS item held, if any.
        /// </summary>
        public void AddBIRADS(BIRADSItem biradsItem)
        {
            RemoveType(LabelType.BIRADS);
            items.Add(new DicomLabelItem(LabelType.BIRADS, biradsItem.Category.ToString()));
        }

        public override string ToString()
        {
            return string.Join("\\", items);
        }
    }
}
