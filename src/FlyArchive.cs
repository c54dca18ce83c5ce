/*
 * Answers file-name and existence lookups against the local archive through the Query type, as a
 * process-wide singleton. The private constructor calls Query.Prepare once, when Instance is first
 * read, and the finalizer calls Query.Quit. Between those two calls, each lookup opens its own
 * Query, reads the result and disposes it, so no query object is kept between calls. The existence
 * checks reuse the file-name lookups and only test their result. The level-based overloads split a
 * separator-joined UID string and concatenate the files found for each UID.
 */
using System.Collections.Generic;
using BELROREL.DICOM;
using BELROREL.DICOMSDK.Common;
using BELROREL.FlyArchive;

namespace BELROREL.DICOMSDK.Archives
{
    /// <summary>
    /// This class implement a local disk cache interface in PPACs.
    /// 这是对本地归档 查询/缓存 接口的简化，如果需要 “存储” 操作，
    /// 你需要借助 BusClient，发送存储请求给Server。
    /// </summary>
    public class FlyArchive
    {
        /// <summary>
        /// GetFileName splits on FileNamesSeparator.ToCharArray(), so each character of this string
        /// is its own separator. The field is public and mutable, so a change affects every later
        /// split.
        /// </summary>
        public static string FileNamesSeparator = "|";
        #region Instance
        /// <summary>
        /// Set on the first read of Instance and not reset anywhere here, so Query.Prepare runs
        /// once per process.
        /// </summary>
        private static FlyArchive _flyArchive;
        private static readonly object InstanceLock = new object();
        private FlyArchive()
        {
            Query.Prepare();
        }
        public static FlyArchive Instance
        {
            get
            {
                // The lock makes the null check and the assignment one step, so two threads
                // reading Instance first at the same moment get one object and Query.Prepare runs
                // once.
                lock (InstanceLock) return _flyArchive ?? (_flyArchive = new FlyArchive());
            }
        }

        ~FlyArchive()
        {
            // Pairs Query.Quit with the Prepare call made in the constructor.
            if (_flyArchive != null)
            {
                Query.Quit();
            }
        }
        #endregion

        #region 查找文件

        /// <summary>
        /// 按照SOPInstanceUID查找
        /// </summary>
        /// <param name="sopInstanceUID">SOPInstanceUID</param>
        /// <returns>找到的文件名</returns>
        public string GetFileName(string sopInstanceUID)
        {
            //查找文件
            Query query = new Query();
            // Returns whatever Query reports for this SOPInstanceUID; IsExistImage treats both
            // null and empty as not found.
            var fileName = query.GetFileName(sopInstanceUID);
            query.Dispose();
            return fileName;
        }

        /// <summary>
        /// 按照病人ID查找影像文件列表
        /// </summary>
        /// <param name="patientID">病人ID</param>
        /// <param name="arFileName">文件名列表</param>
        /// <returns></returns>
        public int GetFileNameByPatient(string patientID, List<string> arFileName)
        {
            Query query = new Query();
            var count = query.GetFileNameByPatient(patientID, arFileName);
            query.Dispose();
            return count;
        }

        /// <summary>
        /// 按照序列UID查找影像文件列表
        /// </summary>
        /// <param name="seriesInstanceUID">序列UID</param>
        /// <param name="arFileName">文件名列表</param>
        /// <returns></returns>
        public int GetFileNameBySeries(string seriesInstanceUID, List<string> arFileName)
        {
            Query query = new Query();
            var count = query.GetFileNameBySeries(seriesInstanceUID, arFileName);
            query.Dispose();

            return count;
        }

        /// <summary>
        /// 按照研究UID查找影像文件列表
        /// </summary>
        /// <param name="studyInstanceUID">研究UID</param>
        /// <param name="arFileName">文件名列表</param>
        /// <returns></returns>
        public int GetFileNameByStudy(string studyInstanceUID, List<string> arFileName)
        {
            Query query = new Query();
            var count = query.GetFileNameByStudy(studyInstanceUID, arFileName);
            query.Dispose();
            return count;
        }
        #endregion

        #region 检查存在

        /// <summary>
        /// 验证指定的影像是否存在
        /// </summary>
        /// <param name="sopInstanceUID">SOPInstanceUID</param>
        /// <returns>是返回true</returns>
        public bool IsExistImage(string sopInstanceUID)
        {
            // An image exists when its lookup yields a non-empty file name.
            return !string.IsNullOrEmpty(GetFileName(sopInstanceUID));
        }

        /// <summary>
        /// 验证指定病人是否存在
        /// </summary>
        /// <param name="patientID">病人ID</param>
        /// <returns>是返回true</returns>
        public bool IsExistPatient(string patientID)
        {
            // A throwaway list receives the names and only the returned count is used, so a
            // patient exists when at least one file is on record for it.
            return GetFileNameByPatient(patientID, new List<string>()) > 0;
        }

        /// <summary>
        /// 验证指定的序列是否存在
        /// </summary>
        /// <param name="seriesInstanceUID">序列UID</param>
        /// <returns>是返回true</returns>
        public bool IsExistSeries(string seriesInstanceUID)
        {
            return GetFileNameBySeries(seriesInstanceUID, new List<string>()) > 0;
        }

        /// <summary>
        /// 验证指定的研究是否存在
        /// </summary>
        /// <param name="studyInstanceUID">研究UID</param>
        /// <returns>是返回true</returns>
        public bool IsExistStudy(string studyInstanceUID)
        {
            return GetFileNameByStudy(studyInstanceUID, new List<string>()) > 0;
        }

        #endregion

        /// <summary>
        /// uids must not be null. Example: level Series with "1.2|1.3" queries series 1.2 and then
        /// 1.3, and returns their files in that order. An empty string splits into one empty UID,
        /// and a level outside the four cases adds nothing for a UID.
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
                        GetFileNameByPatient(uid, arFilenames);
                        break;
                    case QueryLevels.Study:
                        GetFileNameByStudy(uid, arFilenames);
                        break;
                    case QueryLevels.Series:
                        GetFileNameBySeries(uid, arFilenames);
                        break;
                    case QueryLevels.Image:
                        // An image with no file adds nothing, as in LocalArchive.
                        var filename = GetFileName(uid);
                        if (filename != null) arFilenames.Add(filename);
                        break;
                }
                foreach (var filename in arFilenames)
                {
                    filenames.Add(filename);
                }
            }
            return filenames.ToArray();
        }

        /// <summary>
        /// Uses the most specific UID the holder carries and falls back one level whenever that UID
        /// is empty. Each fallback runs only when the step before it left levels at the level it
        /// checks, so the steps chain from Image to Series to Study to Patient. Example: an
        /// Image-level holder with neither an image UID nor a series UID is searched at Study level
        /// and returns every file of that study.
        /// </summary>
        public string[] GetFileName(DicomDataSetHolder dataSetHolder)
        {
            // 根据DataSetHolder逐级查询 
            var levels = DicomDataSetHolderHelper.GetQueryLevels(dataSetHolder);
            // The first read uses the holder's own level; each fallback asks for its level by
            // name.
            var uids = DicomDataSetHolderHelper.GetUID(dataSetHolder);
            if (string.IsNullOrEmpty(uids))
            {
                if (levels == QueryLevels.Image)
                {
                    levels = QueryLevels.Series;
                    uids = DicomDataSetHolderHelper.GetUID(dataSetHolder, levels);
                }
            }
            if (string.IsNullOrEmpty(uids))
            {
                if (levels == QueryLevels.Series)
                {
                    levels = QueryLevels.Study;
                    uids = DicomDataSetHolderHelper.GetUID(dataSetHolder, levels);
                }
            }
            if (string.IsNullOrEmpty(uids))
            {
                if (levels == QueryLevels.Study)
                {
                    levels = QueryLevels.Patient;
                    uids = DicomDataSetHolderHelper.GetUID(dataSetHolder, levels);
                }
            }

            // If even the patient UID is empty, that empty string goes on and is split into a
            // single empty UID.
            return GetFileName(levels, uids);
        }
    }
}
