using System;
using System.Linq;
using BELROREL.DICOM;

namespace BELROREL.DICOMSDK.Common
{
    /// <summary>
    /// Reads and writes the elements of a find result that the archive classes work with.
    /// </summary>
    public static class DicomDataSetHolderHelper
    {
        private const uint QueryLevelTag = 0x00080052;
        private const uint ModalityTag = 0x00080060;
        private const uint LabelTag = 0x00080061;

        public static QueryLevels GetQueryLevels(DicomDataSetHolder dataSetHolder)
        {
            return Enum.Parse<QueryLevels>(dataSetHolder.GetString(QueryLevelTag));
        }

        public static void SetQueryLevels(DicomDataSetHolder dataSetHolder, QueryLevels queryLevel)
        {
            dataSetHolder.SetString(QueryLevelTag, queryLevel.ToString().ToUpperInvariant());
        }

        /// <summary>
        /// The key of the holder's own level.
        /// </summary>
        public static string GetUID(DicomDataSetHolder dataSetHolder)
        {
            return GetUID(dataSetHolder, GetQueryLevels(dataSetHolder));
        }

        /// <summary>
        /// The key of the level: PatientID, StudyInstanceUID, SeriesInstanceUID or SOPInstanceUID.
        /// </summary>
        public static string GetUID(DicomDataSetHolder dataSetHolder, QueryLevels queryLevel)
        {
            switch (queryLevel)
            {
                case QueryLevels.Patient:
                    return dataSetHolder.GetString(0x00100020);
                case QueryLevels.Study:
                    return dataSetHolder.GetString(0x0020000D);
                case QueryLevels.Series:
                    return dataSetHolder.GetString(0x0020000E);
                default:
                    return dataSetHolder.GetString(0x00080018);
            }
        }

        public static string GetLabel(DicomDataSetHolder dataSetHolder)
        {
            return dataSetHolder.GetString(LabelTag);
        }

        public static void SetLabel(DicomDataSetHolder dataSetHolder, string label)
        {
            dataSetHolder.SetString(LabelTag, label);
        }

        /// <summary>
        /// Whether the holder's modalities, split by \, name MG.
        /// </summary>
        public static bool IncludeMammoView(DicomDataSetHolder dataSetHolder)
        {
            return (dataSetHolder.GetString(ModalityTag) ?? "").Split('\\').Contains("MG");
        }
    }
}
