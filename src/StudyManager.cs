/*
 * Writes labels and BIRADS categories onto studies in the local archive and sends archive requests
 * over the service bus. Label writes run a study-level DicomFind, rebuild each returned holder's
 * label string through DicomLabelCollection, and push the holder back through UpdatePatient or
 * UpdateStudy, picked from the holder's query level. The other methods each build one
 * FastMessageEncoder or JSON payload and Send it from "RDWe.App" to "PPACS". The update methods
 * also Post a short notice back to "RDWe.App", but only after Send returns true. All members are
 * static, so the only shared state is in the ServiceBUSServer and LocalArchive singletons.
 */
using System.Collections.Generic;
using BELROREL.DICOM;
using BELROREL.DICOMSDK.Common;
using BELROREL.DICOMSDK.ImageObjects;
using BELROREL.DICOMSDK.ImageManager.DICOM;
using BELROREL.DICOMSDK.ImageManager.ServiceBUS;
using BELROREL.DICOMSDK.ServiceBusMessage;
using RDWePlus4.Common;
using RDWePlus4.Common.DICOM;
using RDWePlus4.Common.DICOM.ImageLabels;
using RDWePlus4.Common.DICOM.BIRADS;
using XMLConfigLibrary;

namespace BELROREL.DICOMSDK.Archives
{
    public class StudyManager
    {
        // DICOM tags used in the queries
        private const uint StudyInstanceUIDTag = 0x0020000D;
        private const uint PatientIDTag = 0x00100020;
        /// <summary>
        /// Only passed to the find query along with the other keys; nothing in this class reads it
        /// back from the results.
        /// </summary>
        private const uint PrivateReturnTag = 0x00070193;

        /// <summary>
        /// Group and element are kept apart because they go to the two-number overload of
        /// SetString, unlike the full tags above.
        /// </summary>
        private const ushort IodGroup = 0x0008;
        private const ushort LabelElement = 0x0061;
        private const ushort KeywordsElement = 0x0060;

        // Archive service messages
        private const uint MsgCreateIcon = 7000;
        /// <summary>
        /// Message IDs sent to "PPACS"; compress and decompress reuse one ID each for both the SOP
        /// instance form and the file form.
        /// </summary>
        private const uint MsgForceCreateIcon = 7001;
        private const uint MsgCompress = 7027;
        private const uint MsgDecompress = 7028;
        private const uint MsgUpdateStudyStatus = 7040;
        private const uint MsgUpdateStudy = 7041;
        private const uint MsgUpdatePatient = 7046;
        private const uint MsgStudyLock = 7050;
        private const uint MsgStudyUnlock = 7051;
        private const uint MsgPatientLock = 7055;
        private const uint MsgPatientUnlock = 7056;

        /// <summary>
        /// Each study holder that includes a mammo view gets the category, and then the
        /// patient-level pass runs. That pass repeats for every matching holder, so a study with
        /// two such holders queries the patient's studies twice.
        /// </summary>
        public static void SetStudyBIRADSLabel(string studyInstanceUID, BIRADSItem biradsItem)
        {
            List<DicomDataSetHolder> holders = GetStudyDicomDataSetHolders(studyInstanceUID);

            if (holders.Count > 0)
            {
                foreach (var dataSetHolder in holders)
                {
                    if (DicomDataSetHolderHelper.IncludeMammoView(dataSetHolder))
                    {
                        SetBIRADSLabel(dataSetHolder, biradsItem);
                        // The patient ID comes from the study query result, which is why
                        // PatientIDTag is one of its keys.
                        SetPatientBIRADSLabel(dataSetHolder.GetString(PatientIDTag), studyInstanceUID, biradsItem);
                    }
                }
            }
        }

        /// <summary>
        /// A null label clears the labels: only LabelType.STRING is passed to RemoveType, and every
        /// holder is written back even if nothing was removed. A non-null label is added only where
        /// it is missing, and an update is sent only for holders that changed.
        /// </summary>
        public static void SetStudyLabel(string studyInstanceUID, DicomLabelItem dicomLabel)
        {
            List<DicomDataSetHolder> holders = GetStudyDicomDataSetHolders(studyInstanceUID);

            if (holders.Count > 0)
            {
                foreach (var dataSetHolder in holders)
                {
                    if (dicomLabel == null)
                    {
                        string dicomLabelString = DicomDataSetHolderHelper.GetLabel(dataSetHolder);
                        DicomLabelCollection dicomLabelCollection = new DicomLabelCollection(dicomLabelString);
                        dicomLabelCollection.RemoveType(LabelType.STRING);

                        DicomDataSetHolderHelper.SetLabel(dataSetHolder, dicomLabelCollection.ToString());
                        SetLabel(dataSetHolder);
                    }
                    else
                    {
                        string dicomLabelString = DicomDataSetHolderHelper.GetLabel(dataSetHolder);
                        DicomLabelCollection dicomLabelCollection = new DicomLabelCollection(dicomLabelString);

                        // Because of this duplicate check, setting the same label twice sends no
                        // second update.
                        if (!dicomLabelCollection.Contains(dicomLabel))
                        {
                            dicomLabelCollection.Add(dicomLabel);
                            DicomDataSetHolderHelper.SetLabel(dataSetHolder, dicomLabelCollection.ToString());

                            // Holders from GetStudyDicomDataSetHolders come from a STUDY-level
                            // query. Any level other than PATIENT or STUDY changes the label in
                            // memory but sends nothing.
                            switch (DicomDataSetHolderHelper.GetQueryLevels(dataSetHolder))
                            {
                                case QueryLevels.PATIENT:
                                    StudyManager.UpdatePatient(dataSetHolder);
                                    break;
                                case QueryLevels.STUDY:
                                    StudyManager.UpdateStudy(dataSetHolder);
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The UID is the match key, and label, keywords, patient ID and the private tag are added
        /// as extra keys. GetLabel and GetString(PatientIDTag) later read these fields from the
        /// returned holders.
        /// </summary>
        private static List<DicomDataSetHolder> GetStudyDicomDataSetHolders(string studyInstanceUID)
        {
            DicomFind dicomFind = new DicomFind();
            QueryCriteria queryCriteria = new QueryCriteria();

            queryCriteria.SetString(StudyInstanceUIDTag, studyInstanceUID);
            queryCriteria.SetString(IodGroup, LabelElement, "");
            queryCriteria.SetString(IodGroup, KeywordsElement, "");
            queryCriteria.SetString(PatientIDTag, "");
            queryCriteria.SetString(PrivateReturnTag, "");

            dicomFind.QueryCriteriaCollection.Add(queryCriteria);
            // This query and the patient query both run at study level, so the patient query
            // returns one holder per study of that patient.
            dicomFind.QueryLevel = QueryLevels.STUDY;

            return dicomFind.GetResult();
        }

        /// <summary>
        /// Looks through all of the patient's studies for one that already carries a BIRADS label,
        /// and writes the new item there as a patient-level update.
        /// </summary>
        public static void SetPatientBIRADSLabel(string patientID, string studyInstanceUID, BIRADSItem biradsItem)
        {
            List<DicomDataSetHolder> holders = GetPatientDicomDataSetHolders(patientID);

            if (holders.Count > 0)
            {
                foreach (var dataSetHolder in holders)
                {
                    string dicomLabelString = DicomDataSetHolderHelper.GetLabel(dataSetHolder);
                    DicomLabelCollection dicomLabelCollection = new DicomLabelCollection(dicomLabelString);

                    if (dicomLabelCollection.ExistBIRADS())
                    {
                        // Must come before SetBIRADSLabel, whose switch reads this level. Left at
                        // STUDY, the change would go out as UpdateStudy instead of UpdatePatient.
                        DicomDataSetHolderHelper.SetQueryLevels(dataSetHolder, QueryLevels.PATIENT);
                        // The new category replaces the one in this holder's labels. The break
                        // stops after the first study that already carries a category; if none
                        // does, nothing is written.
                        SetBIRADSLabel(dataSetHolder, biradsItem);
                        break;
                    }
                }
            }
        }

        private static List<DicomDataSetHolder> GetPatientDicomDataSetHolders(string patientID)
        {
            DicomFind dicomFind = new DicomFind();
            QueryCriteria queryCriteria = new QueryCriteria();

            queryCriteria.SetString(StudyInstanceUIDTag, "");
            queryCriteria.SetString(IodGroup, LabelElement, "");
            queryCriteria.SetString(IodGroup, KeywordsElement, "");
            queryCriteria.SetString(PatientIDTag, patientID);
            queryCriteria.SetString(PrivateReturnTag, "");

            dicomFind.QueryCriteriaCollection.Add(queryCriteria);
            dicomFind.QueryLevel = QueryLevels.STUDY;

            return dicomFind.GetResult();
        }

        private static void SetBIRADSLabel(DicomDataSetHolder dataSetHolder, BIRADSItem biradsItem)
        {
            // A null item or a category of -1 means nothing is written or sent.
            // SetPatientBIRADSLabel still runs its query before reaching this check.
            if (biradsItem == null || biradsItem.Category == -1)
                return;

            string dicomLabelString = DicomDataSetHolderHelper.GetLabel(dataSetHolder);
            DicomLabelCollection dicomLabelCollection = new DicomLabelCollection(dicomLabelString);

            // The label string is read fresh from the holder, so the labels of other types that it
            // already holds are passed back in through SetLabel along with the new item.
            dicomLabelCollection.AddBIRADS(biradsItem);
            DicomDataSetHolderHelper.SetLabel(dataSetHolder, dicomLabelCollection.ToString());

            // For example, a holder from the study query keeps STUDY and goes to UpdateStudy,
            // while one marked by SetPatientBIRADSLabel goes to UpdatePatient.
            switch (DicomDataSetHolderHelper.GetQueryLevels(dataSetHolder))
            {
                case QueryLevels.PATIENT:
                    StudyManager.UpdatePatient(dataSetHolder);
                    break;
                case QueryLevels.STUDY:
                    StudyManager.UpdateStudy(dataSetHolder);
                    break;
            }
        }

        /// <summary>
        /// Sends no label text of its own; it pushes whatever label the caller already set on the
        /// holder, using the same level switch as the label writers.
        /// </summary>
        public static void SetLabel(DicomDataSetHolder dataSetHolder)
        {
            switch (DicomDataSetHolderHelper.GetQueryLevels(dataSetHolder))
            {
                case QueryLevels.PATIENT:
                    StudyManager.UpdatePatient(dataSetHolder);
                    break;
                case QueryLevels.STUDY:
                    StudyManager.UpdateStudy(dataSetHolder);
                    break;
            }
        }

        // Lock/Unlock
        public static void LockStudy(string studyInstanceUID)
        {
            // Null or empty is ignored. Unlike the update methods, lock and unlock skip the
            // archive existence check and discard the result of Send.
            if (string.IsNullOrEmpty(studyInstanceUID))
                return;

            FastMessageEncoder encoder = new FastMessageEncoder();

            encoder["StudyInstanceUID"] = studyInstanceUID;

            ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", MsgStudyLock, encoder.ToString());
        }

        public static void UnlockStudy(string studyInstanceUID)
        {
            if (string.IsNullOrEmpty(studyInstanceUID))
                return;

            FastMessageEncoder encoder = new FastMessageEncoder();

            encoder["StudyInstanceUID"] = studyInstanceUID;

            ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", MsgStudyUnlock, encoder.ToString());
        }

        public static void LockPatient(string patientID)
        {
            if (string.IsNullOrEmpty(patientID))
                return;

            FastMessageEncoder encoder = new FastMessageEncoder();

            encoder["PatientID"] = patientID;

            ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", MsgPatientLock, encoder.ToString());
        }

        public static void UnlockPatient(string patientID)
        {
            if (string.IsNullOrEmpty(patientID))
                return;

            FastMessageEncoder encoder = new FastMessageEncoder();

            encoder["PatientID"] = patientID;

            ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", MsgPatientUnlock, encoder.ToString());
        }

        public static bool UpdateStudyStatus(string studyInstanceUID, string status)
        {
            // Only an empty string is rejected here; Length is read directly, so the UID must not
            // be null.
            if (studyInstanceUID.Length <= 0)
                return false;

            if (!LocalArchive.Instance.IsExistStudy(studyInstanceUID))
                return false;

            FastMessageEncoder encoder = new FastMessageEncoder();

            encoder["StudyInstanceUID"] = studyInstanceUID;
            encoder["Status"] = status;

            bool ret = ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", MsgUpdateStudyStatus, encoder.ToString());

            // The app is told only about changes that "PPACS" accepted. The notice reuses the same
            // encoded UID and status.
            if (ret)
                ServiceBUSServer.Instance.Post("RDWe.App", "RDWe.App", MsgUpdateStudyStatus, encoder.ToString());

            return ret;
        }

        public static bool UpdatePatient(DicomDataSetHolder dataSetHolder)
        {
            // Builds the Patient from the holder, so its PatientID and JSON reflect the label
            // edits already made on the holder.
            return UpdatePatient(new Patient(dataSetHolder));
        }

        public static bool UpdatePatient(Patient patient)
        {
            string patientID = patient.PatientID;

            if (string.IsNullOrEmpty(patientID))
                return false;

            // A patient unknown to the local archive returns false without sending anything.
            if (!LocalArchive.Instance.IsExistPatient(patientID))
                return false;

            // "PPACS" receives the full serialized patient, while the notice posted after it
            // carries only the PatientID key.
            bool ret = ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", MsgUpdatePatient, patient.JsonSerialize());

            if (ret)
            {
                FastMessageEncoder encoder = new FastMessageEncoder();
                encoder["PatientID"] = patientID;
                ServiceBUSServer.Instance.Post("RDWe.App", "RDWe.App", MsgUpdatePatient, encoder.ToString());
            }

            return ret;
        }

        public static bool UpdateStudy(DicomDataSetHolder dataSetHolder)
        {
            // Same path as UpdatePatient, keyed by the Study's StudyInstanceUID.
            return UpdateStudy(new Study(dataSetHolder));
        }

        public static bool UpdateStudy(Study study)
        {
            string studyInstanceUID = study.StudyInstanceUID;

            if (string.IsNullOrEmpty(studyInstanceUID))
                return false;

            if (!LocalArchive.Instance.IsExistStudy(studyInstanceUID))
                return false;

            // As with patients, the archive gets the full JSON, and the later notice to the app
            // holds only the UID.
            bool ret = ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", MsgUpdateStudy, study.JsonSerialize());

            if (ret)
            {
                FastMessageEncoder encoder = new FastMessageEncoder();
                encoder["StudyInstanceUID"] = studyInstanceUID;
                ServiceBUSServer.Instance.Post("RDWe.App", "RDWe.App", MsgUpdateStudy, encoder.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Sends only when the image exists in the local archive, and returns the result of Send;
        /// no notice is posted to the app.
        /// </summary>
        public static bool CreateIcon(string sopinstanceuid)
        {
            if (sopinstanceuid.Length <= 0)
                return false;

            if (!LocalArchive.Instance.IsExistImage(sopinstanceuid))
                return false;

            FastMessageEncoder encoder = new FastMessageEncoder();

            encoder["SOPInstanceUID"] = sopinstanceuid;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", MsgCreateIcon, encoder.ToString());
        }

        public static bool ForceCreateIcon(string sopinstanceuid)
        {
            // Same checks and payload as CreateIcon; only the message ID differs.
            if (sopinstanceuid.Length <= 0)
                return false;

            if (!LocalArchive.Instance.IsExistImage(sopinstanceuid))
                return false;

            FastMessageEncoder encoder = new FastMessageEncoder();

            encoder["SOPInstanceUID"] = sopinstanceuid;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", MsgForceCreateIcon, encoder.ToString());
        }

        /// <summary>
        /// Null is not guarded, because Length is read directly; an empty UID or an image missing
        /// from the archive returns false.
        /// </summary>
        public static bool Compress(string sopinstanceuid)
        {
            if (sopinstanceuid.Length <= 0)
                return false;

            if (!LocalArchive.Instance.IsExistImage(sopinstanceuid))
                return false;

            FastMessageEncoder encoder = new FastMessageEncoder();

            encoder["SOPInstanceUID"] = sopinstanceuid;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", MsgCompress, encoder.ToString());
        }

        /// <summary>
        /// Same message ID as Compress, but keyed by "FileName". The file is checked on disk, not
        /// in the archive, so files outside the archive can be sent.
        /// </summary>
        public static bool CompressFile(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return false;

            if (!System.IO.File.Exists(filename))
                return false;

            FastMessageEncoder encoder = new FastMessageEncoder();

            encoder["FileName"] = filename;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", MsgCompress, encoder.ToString());
        }

        /// <summary>
        /// Mirrors Compress with the decompress message ID, with the same archive check and no
        /// posted notice.
        /// </summary>
        public static bool Decompress(string sopinstanceuid)
        {
            if (sopinstanceuid.Length <= 0)
                return false;

            if (!LocalArchive.Instance.IsExistImage(sopinstanceuid))
                return false;

            FastMessageEncoder encoder = new FastMessageEncoder();

            encoder["SOPInstanceUID"] = sopinstanceuid;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", MsgDecompress, encoder.ToString());
        }

        /// <summary>
        /// Mirrors CompressFile: checks the path on disk and sends the decompress message with a
        /// "FileName" key.
        /// </summary>
        public static bool DecompressFile(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return false;

            if (!System.IO.File.Exists(filename))
                return false;

            FastMessageEncoder encoder = new FastMessageEncoder();

            encoder["FileName"] = filename;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", MsgDecompress, encoder.ToString());
        }
    }

}
