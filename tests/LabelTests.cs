/*
 * Checks DicomLabelCollection parsing a backslash-separated string of TYPE:value labels, matching
 * labels by type and text, adding and removing them, and writing them back as text.
 */
using RDWePlus4.Common.DICOM.BIRADS;
using RDWePlus4.Common.DICOM.ImageLabels;
using Xunit;

namespace Tests
{
    public class LabelTests
    {
        [Fact]
        public void LabelRulesKeepOneBIRADSAndWriteTheTextBack()
        {
            var labels = new DicomLabelCollection(@"STRING:follow up\BIRADS:2");
            Assert.True(labels.Contains(new DicomLabelItem(LabelType.STRING, "follow up")));
            Assert.False(labels.Contains(new DicomLabelItem(LabelType.BIRADS, "follow up")));
            Assert.True(labels.ExistBIRADS());

            labels.Add(new DicomLabelItem(LabelType.STRING, "recall"));
            labels.AddBIRADS(new BIRADSItem {Category = 4});
            // AddBIRADS replaced BIRADS:2 instead of adding a second one, and the new entry comes
            // after the appended recall.
            Assert.Equal(@"STRING:follow up\STRING:recall\BIRADS:4", labels.ToString());

            labels.RemoveType(LabelType.STRING);
            Assert.Equal("BIRADS:4", labels.ToString());
            labels.RemoveType(LabelType.BIRADS);
            Assert.False(labels.ExistBIRADS());
            Assert.Equal("", new DicomLabelCollection(null).ToString());
        }
    }
}
