/*
 * Reaches the local PPACS cache over the service bus in two ways. File-name lookups send a JSON
 * message with command 201 through ServiceBUSServer and read the DicomFileName array from the
 * reply. Existence checks run DICOM queries through one BUSFind client connected to the loopback
 * address on the configured TCP port. The singleton constructor loads LocalPPACSConfig before it
 * creates that client, and the finalizer disposes it. The static add, copy, move, push and delete
 * methods need no instance: each builds a one-key message and returns whether the bus send
 * succeeded.
 */
using System.Collections.Generic;
using System.IO;
using BELROREL.DICOM;
using BELROREL.DICOMSDK.Common;
using BELROREL.DICOMSDK.ImageManager.ServiceBUS;
using BELROREL.DICOMSDK.ImageObjects;
using BELROREL.DICOMSDK.ImageManager;
using BELROREL.DICOMSDK.ServiceBusMessage;
using BELROREL.DICOMSDK.ServiceBusMessage.Json;
using BELROREL.FlyArchive;

namespace BELROREL.DICOMSDK.Archives
{
    /// <summary>
    /// This class implement a message interface to access 
    /// local disk cache of ppacs
    /// </summary>
    public class LocalArchive
    {
        private class NameValue
        {
            public List<string> DicomFileName { get; set; }
        }

        /// <summary>
        /// GetFileName splits on FileNamesSeparator.ToCharArray(), so every character of this
        /// string is a separator. The field is public and mutable and is shared by all callers.
        /// </summary>
        public static string FileNamesSeparator = "|";

        #region Instance

        private static LocalArchive _localArchive;
        private static readonly object InstanceLock = new object();

        private LocalArchive()
        {
            // LoadConfig must run before the next line, because the BUSFind client takes its TCP
            // port from the loaded configuration.
            LocalPPACSConfig.Instance.LoadConfig();
            busFind = new BUSFind("127.0.0.1", LocalPPACSConfig.Instance.TCPPort);
        }

        /// <summary>
        /// Lazy, and locked so that threads calling this first at the same moment share one instance
        /// and one find client.
        /// </summary>
        public static LocalArchive Instance
        {
            get { lock (InstanceLock) return _localArchive ?? (_localArchive = new LocalArchive()); }
        }

        #endregion

        #region Bus 查找方式

        /// <summary>
        /// One client is shared by all four existence checks. Each check clears and then refills
        /// its criteria collection, so the criteria of one check are not sent with the next.
        /// </summary>
        private readonly BUSFind busFind;

        ~LocalArchive()
        {
            // Releases the find client that the constructor created when the singleton is
            // collected.
            busFind.Dispose();
        }

        /// <summary>
        /// 查找
        /// </summary>
        /// <param name="SOPInstanceUID">文件实例UID</param>
        /// <returns>找到的文件名</returns>
        public string GetFileName(string SOPInstanceUID)
        {
            // Returns the first name that the image-level lookup finds. An empty or missing reply
            // gives null, and GetFileName(QueryLevels, string) uses that null to skip the image.
            var msg = new FastMessageEncoder {["SOPInstanceUID"] = SOPInstanceUID};
            _GetFileNameBy(msg.ToString(), out var arFilename);
            if (arFilename == null || arFilename.Count <= 0) return null;
            return arFilename[0];
        }

        /// <summary>
        /// 按照病人ID查找
        /// </summary>
        /// <param name="PatientID">病人ID</param>
        /// <param name="arFileName">文件名列表</param>
        /// <returns>数量</returns>
        public int GetFileNameByPatient(string PatientID, out List<string> arFileName)
        {
            var msg = new FastMessageEncoder {["PatientID"] = PatientID};
            // The message carries only the PatientID key. The return value is the number of names
            // placed in arFileName.
            return _GetFileNameBy(msg.ToString(), out arFileName);
        }

        /// <summary>
        /// 按照研究UID查找
        /// </summary>
        /// <param name="StudyInstanceUID">研究UID</param>
        /// <param name="arFileName">文件名列表</param>
        /// <returns>数量</returns>
        public int GetFileNameByStudy(string StudyInstanceUID, out List<string> arFileName)
        {
            var msg = new FastMessageEncoder {["StudyInstanceUID"] = StudyInstanceUID};
            return _GetFileNameBy(msg.ToString(), out arFileName);
        }

        /// <summary>
        /// 按照序列UID查找
        /// </summary>
        /// <param name="SeriesInstanceUID">序列UID</param>
        /// <param name="arFileName">文件名列表</param>
        /// <returns>数量</returns>
        public int GetFileNameBySeries(string SeriesInstanceUID, out List<string> arFileName)
        {
            var msg = new FastMessageEncoder {["SeriesInstanceUID"] = SeriesInstanceUID};
            return _GetFileNameBy(msg.ToString(), out arFileName);
        }

        /// <summary>
        /// Always hands back a new list, even when nothing comes back. The reply is read as a JSON
        /// object whose DicomFileName entry is an array of strings, and each element is copied in
        /// order. Example: a reply listing two names returns 2 together with a two-item list.
        /// </summary>
        protected int _GetFileNameBy(string JsonMessage, out List<string> arFileName)
        {
            arFileName = new List<string>();

            //serviceName="PPACS" command=201 /*EV_COMMAND_REMOTE_FIND*//*EV_COMMAND_REMOTE_GET*/
            string rsp = null;
            // Only the reply text in rsp decides the result. An empty reply returns 0 with the
            // empty list created above.
            ServiceBUSServer.Instance.Send("LocalArchive", "PPACS", 201, JsonMessage, ref rsp);
            if (string.IsNullOrEmpty(rsp)) return arFileName.Count;
            var jdata = (JsonData) JsonData.decode(rsp);
            var jdatalist = (JsonArray) jdata["DicomFileName"];
            foreach (string data in jdatalist)
                arFileName.Add(data);

            return arFileName.Count;
        }

        /// <summary>
        /// uids must not be null. For the patient, study and series levels, the out argument
        /// replaces the list created above with the list the lookup filled. For the image level,
        /// that list receives at most one name. Example: Study level with "1.2|1.3" returns the
        /// files of study 1.2 followed by those of study 1.3.
        /// </summary>
        public string[] GetFileName(QueryLevels queryLevel, string uids)
        {
            var filenames = new List<string>();
            var uidall = uids.Split(FileNamesSeparator.ToCharArray());

            foreach (var uid in uidall)
            {
                var arFilenames = new List<string>();
                switch (queryLevel)
                {
                    case QueryLevels.Patient:
                        GetFileNameByPatient(uid, out arFilenames);
                        break;
                    case QueryLevels.Study:
                        GetFileNameByStudy(uid, out arFilenames);
                        break;
                    case QueryLevels.Series:
                        GetFileNameBySeries(uid, out arFilenames);
                        break;
                    case QueryLevels.Image:
                        // An image with no cached file adds nothing, as at the other levels.
                        var filename = GetFileName(uid);
                        if (filename != null) arFilenames.Add(filename);
                        break;
                }
                foreach (var filename in arFilenames) filenames.Add(filename);
            }
            return filenames.ToArray();
        }

        /// <summary>
        /// Concatenates the results for each holder in list order. A file reached through two
        /// holders appears twice.
        /// </summary>
        public string[] GetFileName(List<DicomDataSetHolder> dataSetHolders)
        {
            var filenames = new List<string>();
            foreach (var dataSetHolder in dataSetHolders)
                foreach (var filename in GetFileName(dataSetHolder))
                    filenames.Add(filename);

            return filenames.ToArray();
        }

        /// <summary>
        /// Starts at the holder's own level and falls back one level whenever the UID for the
        /// current level is empty. Each step feeds the next, from Image through Series and Study to
        /// Patient. Example: a Series-level holder with no series UID but with a study UID is
        /// searched at Study level.
        /// </summary>
        public string[] GetFileName(DicomDataSetHolder dataSetHolder)
        {
            // 根据DataSetHolder逐级查询 
            var levels = DicomDataSetHolderHelper.GetQueryLevels(dataSetHolder);
            string uids = DicomDataSetHolderHelper.GetUID(dataSetHolder, levels);
            if (string.IsNullOrEmpty(uids))
                if (levels == QueryLevels.Image)
                {
                    levels = QueryLevels.Series;
                    uids = DicomDataSetHolderHelper.GetUID(dataSetHolder, levels);
                }
            if (string.IsNullOrEmpty(uids))
                if (levels == QueryLevels.Series)
                {
                    levels = QueryLevels.Study;
                    uids = DicomDataSetHolderHelper.GetUID(dataSetHolder, levels);
                }
            if (string.IsNullOrEmpty(uids))
                if (levels == QueryLevels.Study)
                {
                    levels = QueryLevels.Patient;
                    uids = DicomDataSetHolderHelper.GetUID(dataSetHolder, levels);
                }
            // At Patient level the UID is read again for the same level. If it is still empty, the
            // empty value goes on to GetFileName(QueryLevels, string).
            if (string.IsNullOrEmpty(uids))
                if (levels == QueryLevels.Patient)
                {
                    levels = QueryLevels.Patient;
                    uids = DicomDataSetHolderHelper.GetUID(dataSetHolder, levels);
                }

            return GetFileName(levels, uids);
        }

        #endregion

        #region 检查存在

        /// <summary>
        /// 验证是否存在病人
        /// </summary>
        /// <param name="PatientID"></param>
        /// <returns></returns>
        public bool IsExistPatient(string PatientID)
        {
            //PatientRoot
            busFind.QueryCriteriaCollection.Clear();
            //Level	STUDY
            var cri = new QueryCriteria();
            // Queries at STUDY level, matching on Patient ID (0010,0020). Study Instance UID
            // (0020,000D) is added without a value, as a key to be returned. The patient counts as
            // present when at least one study comes back.
            cri.Add(0x0020, 0x000D);
            cri.SetString(0x0010, 0x0020, PatientID);
            // (0008,0052) is the Query/Retrieve Level.
            cri.SetString(0x0008, 0x0052, "STUDY");
            // Every existence check sets the private tag (0007,1113) to 2 in the same way.
            cri.SetUINT32(0x0007, 0x1113, 2);

            // Only this check sets a source ID on the shared client.
            busFind.SetSourceID("LocalArchive");
            busFind.QueryCriteriaCollection.Add(cri);
            return busFind.GetResult().Count > 0;
        }

        /// <summary>
        /// 验证是否存在检查
        /// </summary>
        /// <param name="StudyInstanceUID"></param>
        /// <returns></returns>
        public bool IsExistStudy(string StudyInstanceUID)
        {
            busFind.QueryCriteriaCollection.Clear();
            //Level	STUDY
            var cri = new QueryCriteria();
            // Matches on Study Instance UID (0020,000D) at STUDY level. No keys are added beyond
            // the match value.
            cri.SetString(0x0020, 0x000D, StudyInstanceUID);
            cri.SetString(0x0008, 0x0052, "STUDY");
            cri.SetUINT32(0x0007, 0x1113, 2);

            busFind.QueryCriteriaCollection.Add(cri);
            return busFind.GetResult().Count > 0;
        }

        /// <summary>
        /// 验证是否存在序列
        /// </summary>
        /// <param name="SeriesInstanceUID"></param>
        /// <returns></returns>
        public bool IsExistSeries(string SeriesInstanceUID)
        {
            busFind.QueryCriteriaCollection.Clear();
            //Level	SERIES
            var cri = new QueryCriteria();
            // Matches Series Instance UID (0020,000E) at SERIES level and also asks for the Study
            // Instance UID.
            cri.Add(0x0020, 0x000D);
            cri.SetString(0x0020, 0x000E, SeriesInstanceUID);
            cri.SetString(0x0008, 0x0052, "SERIES");
            cri.SetUINT32(0x0007, 0x1113, 2);

            busFind.QueryCriteriaCollection.Add(cri);
            return busFind.GetResult().Count > 0;
        }

        /// <summary>
        /// 验证是否存在影像
        /// </summary>
        /// <param name="SOPInstanceUID"></param>
        /// <returns></returns>
        public bool IsExistImage(string SOPInstanceUID)
        {
            busFind.QueryCriteriaCollection.Clear();
            //Level	IMAGE
            var cri = new QueryCriteria();
            // Matches SOP Instance UID (0008,0018) at IMAGE level, with (0020,000D) and
            // (0020,0003) added without values.
            cri.Add(0x0020, 0x000D);
            cri.Add(0x0020, 0x0003);
            cri.SetString(0x0008, 0x0018, SOPInstanceUID);
            cri.SetString(0x0008, 0x0052, "IMAGE");
            cri.SetUINT32(0x0007, 0x1113, 2);

            busFind.QueryCriteriaCollection.Add(cri);
            return busFind.GetResult().Count > 0;
        }

        #endregion

        #region 添加/删除

        //EV_STOW2_COMMAND
        /// <summary>
        /// 通知数据核心添加文件到缓存并入库
        /// </summary>
        /// <param name="filename">文件名</param>
        /// <returns>成功返回true</returns>
        public static bool AddFileToArchive(string filename)
        {
            // The file must exist on this machine before the bus is told about it. A null, empty
            // or missing path returns false and sends nothing; otherwise the result is the success
            // flag from Send.
            if (string.IsNullOrEmpty(filename)) return false;
            if (!File.Exists(filename)) return false;
            //serviceName="RDWe.App" 
            //EV_STOW2_COMMAND 7022
            var jmsg = new FastMessageEncoder();
            jmsg["FileName"] = filename;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", 7022, $"{jmsg}");
        }

        /// <summary>
        /// 通知数据核心复制文件到缓存
        /// </summary>
        /// <param name="filename">文件名</param>
        /// <returns>成功返回true</returns>
        public static bool CopyFileToArchive(string filename)
        {
            // Makes the same checks and sends the same message shape as AddFileToArchive; only the
            // command differs, 7020 here.
            if (string.IsNullOrEmpty(filename)) return false;
            if (!File.Exists(filename)) return false;
            //serviceName="RDWe.App"
            //EV_STOW2_COMPRESS_COMMAND 7020 
            var jmsg = new FastMessageEncoder();
            jmsg["FileName"] = filename;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", 7020, $"{jmsg}");
        }

        /// <summary>
        /// Makes the same path checks and sends the same FileName message as the add and copy
        /// methods, here with command 7021.
        /// </summary>
        public static bool MoveFileToArchive(string filename)
        {
            if (string.IsNullOrEmpty(filename)) return false;
            if (!File.Exists(filename)) return false;
            //serviceName="RDWe.App" 
            //EV_STOW2_MOVE_COMMAND 7021
            var jmsg = new FastMessageEncoder();
            jmsg["FileName"] = filename;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", 7021, $"{jmsg}");
        }

        /// <summary>
        /// Makes the same path checks and sends the FileName message to the PPACS service with
        /// command 300.
        /// </summary>
        public static bool PushDicomFileName(string filename)
        {
            if (string.IsNullOrEmpty(filename)) return false;
            if (!File.Exists(filename)) return false;
            //serviceName="RDWe.App" 
            var jmsg = new FastMessageEncoder();
            jmsg["FileName"] = filename;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", 300, $"{jmsg}");
        }

        public static bool DeleteImage(string sopinstanceuid)
        {
            // A null UID throws on the Length check, and an empty one returns false without
            // sending. No local check is made that the image exists.
            if (sopinstanceuid.Length <= 0) return false;
            var jmsg = new FastMessageEncoder();
            jmsg["SOPInstanceUID"] = sopinstanceuid;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", 7013, $"{jmsg}");
        }

        public static bool DeleteSeries(string seriesInstanceUID)
        {
            // Series deletes use command 7012 keyed by SeriesInstanceUID; the null and empty rules
            // match DeleteImage.
            if (seriesInstanceUID.Length <= 0) return false;
            var jmsg = new FastMessageEncoder();
            jmsg["SeriesInstanceUID"] = seriesInstanceUID;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", 7012, $"{jmsg}");
        }

        public static bool DeleteStudy(string studyInstanceUID)
        {
            // Study deletes use command 7011 keyed by StudyInstanceUID; the null and empty rules
            // match DeleteImage.
            if (studyInstanceUID.Length <= 0) return false;
            var jmsg = new FastMessageEncoder();
            jmsg["StudyInstanceUID"] = studyInstanceUID;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", 7011, $"{jmsg}");
        }

        public static bool DeletePatient(string patientID)
        {
            // Patient deletes use command 7010 keyed by PatientID; the null and empty rules match
            // DeleteImage.
            if (patientID.Length <= 0) return false;
            var jmsg = new FastMessageEncoder();
            jmsg["PatientID"] = patientID;

            return ServiceBUSServer.Instance.Send("RDWe.App", "PPACS", 7010, $"{jmsg}");
        }

        #endregion
    }
}
