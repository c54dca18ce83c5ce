using System;
using System.Collections.Generic;
using BELROREL.DICOMSDK.ImageManager;
using Microsoft.Data.Sqlite;

namespace BELROREL.FlyArchive
{
    /// <summary>
    /// Reads files by UID from the archive's index on disk.
    /// </summary>
    public class Query : IDisposable
    {
        private static string _connectionString;

        private readonly SqliteConnection connection;

        /// <summary>
        /// Loads the settings; runs before the first query.
        /// </summary>
        public static void Prepare()
        {
            LocalPPACSConfig.Instance.LoadConfig();
            _connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = LocalPPACSConfig.Instance.Database,
                Mode = SqliteOpenMode.ReadOnly
            }.ToString();
        }

        /// <summary>
        /// Closes the connections that are kept for reuse.
        /// </summary>
        public static void Quit()
        {
            SqliteConnection.ClearAllPools();
        }

        public Query()
        {
            connection = new SqliteConnection(_connectionString);
            connection.Open();
        }

        /// <returns>the image's file, null when the index has none</returns>
        public string GetFileName(string sopInstanceUID)
        {
            var fileNames = new List<string>();
            GetFileNameBy("SOPInstanceUID", sopInstanceUID, fileNames);
            return fileNames.Count > 0 ? fileNames[0] : null;
        }

        public int GetFileNameByPatient(string patientID, List<string> arFileName)
        {
            return GetFileNameBy("PatientID", patientID, arFileName);
        }

        public int GetFileNameBySeries(string seriesInstanceUID, List<string> arFileName)
        {
            return GetFileNameBy("SeriesInstanceUID", seriesInstanceUID, arFileName);
        }

        public int GetFileNameByStudy(string studyInstanceUID, List<string> arFileName)
        {
            return GetFileNameBy("StudyInstanceUID", studyInstanceUID, arFileName);
        }

        /// <summary>
        /// Appends the files whose column holds the UID.
        /// </summary>
        /// <returns>the number found</returns>
        private int GetFileNameBy(string column, string uid, List<string> arFileName)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT FileName FROM Image WHERE {column} = $uid";
                command.Parameters.AddWithValue("$uid", uid);
                var count = 0;
                using (var reader = command.ExecuteReader())
                    for (; reader.Read(); count++)
                        arFileName.Add(reader.GetString(0));
                return count;
            }
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
