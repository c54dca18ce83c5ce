/*
 * Builds a patient record from a find result, reading PatientID from (0010,0020) and the label
 * from (0008,0061), either left null when the data set lacks it, and serializes the two properties
 * to JSON.
 */
using System.Text.Json;
using BELROREL.DICOM;
using BELROREL.DICOMSDK.Common;

namespace BELROREL.DICOMSDK.ImageObjects
{
    /// <summary>
    /// A patient's record as the archive stores it.
    /// </summary>
    public class Patient
    {
        public Patient(DicomDataSetHolder dataSetHolder)
        {
            PatientID = DicomDataSetHolderHelper.GetUID(dataSetHolder, QueryLevels.Patient);
            Label = DicomDataSetHolderHelper.GetLabel(dataSetHolder);
        }

        public string PatientID { get; set; }

        public string Label { get; set; }

        public string JsonSerialize()
        {
            return JsonSerializer.Serialize(this);
        }
    }
}
