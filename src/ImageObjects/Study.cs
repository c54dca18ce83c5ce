/*
 * Builds a study record from a find result: StudyInstanceUID from (0020,000D), PatientID from
 * (0010,0020) and the label from (0008,0061), each null when the data set lacks it, and serializes
 * the three properties to JSON.
 */
using System.Text.Json;
using BELROREL.DICOM;
using BELROREL.DICOMSDK.Common;

namespace BELROREL.DICOMSDK.ImageObjects
{
    /// <summary>
    /// A study's record as the archive stores it.
    /// </summary>
    public class Study
    {
        public Study(DicomDataSetHolder dataSetHolder)
        {
            StudyInstanceUID = DicomDataSetHolderHelper.GetUID(dataSetHolder, QueryLevels.Study);
            PatientID = DicomDataSetHolderHelper.GetUID(dataSetHolder, QueryLevels.Patient);
            Label = DicomDataSetHolderHelper.GetLabel(dataSetHolder);
        }

        public string StudyInstanceUID { get; set; }

        public string PatientID { get; set; }

        public string Label { get; set; }

        public string JsonSerialize()
        {
            return JsonSerializer.Serialize(this);
        }
    }
}
