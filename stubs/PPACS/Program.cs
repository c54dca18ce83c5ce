// Stand-in for the PPACS archive service and its service bus, so that the SDK can run and be tested
// where the real service can't be had. It listens on 127.0.0.1:TCPPort from LocalPPACS.xml, keeps its
// index in the SQLite database made from Archive.sql, copies files into its cache folder, and does the
// bus commands and finds that the SDK sends, printing each. It renders no thumbnail and compresses
// nothing: those requests are only recorded on the image's row. What it does not know it answers false.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using BELROREL.DICOMSDK.ImageManager;
using BELROREL.DICOMSDK.ServiceBusMessage.Json;
using Microsoft.Data.Sqlite;

namespace PPACS
{
    public static class Program
    {
        private static readonly LocalPPACSConfig Config = LocalPPACSConfig.Instance;

        // The record updates by command; every message member is bound as $Name.
        private static readonly Dictionary<uint, string> Updates = new Dictionary<uint, string>
        {
            [7040] = "UPDATE Study SET Status = $Status WHERE StudyInstanceUID = $StudyInstanceUID",
            [7041] = "UPDATE Study SET Label = $Label WHERE StudyInstanceUID = $StudyInstanceUID",
            [7046] = "UPDATE Patient SET Label = $Label WHERE PatientID = $PatientID",
            [7050] = "UPDATE Study SET Locked = 1 WHERE StudyInstanceUID = $StudyInstanceUID",
            [7051] = "UPDATE Study SET Locked = 0 WHERE StudyInstanceUID = $StudyInstanceUID",
            [7055] = "UPDATE Patient SET Locked = 1 WHERE PatientID = $PatientID",
            [7056] = "UPDATE Patient SET Locked = 0 WHERE PatientID = $PatientID",
            [7000] = "UPDATE Image SET Icon = 1 WHERE SOPInstanceUID = $SOPInstanceUID",
            [7001] = "UPDATE Image SET Icon = 1 WHERE SOPInstanceUID = $SOPInstanceUID",
            [7027] = "UPDATE Image SET Compressed = 1 WHERE SOPInstanceUID = $SOPInstanceUID OR FileName = $FileName",
            [7028] = "UPDATE Image SET Compressed = 0 WHERE SOPInstanceUID = $SOPInstanceUID OR FileName = $FileName"
        };

        // The find keys that the index keeps, by tag; the label is the patient's at patient level.
        private static readonly Dictionary<string, string> Columns = new Dictionary<string, string>
        {
            ["00100020"] = "Image.PatientID",
            ["00100010"] = "PatientName",
            ["0020000D"] = "Image.StudyInstanceUID",
            ["0020000E"] = "SeriesInstanceUID",
            ["00080018"] = "SOPInstanceUID",
            ["00080060"] = "Modality",
            ["00080061"] = "CASE $level WHEN 'PATIENT' THEN Patient.Label ELSE Study.Label END"
        };

        private static readonly Dictionary<string, string> LevelKeys = new Dictionary<string, string>
        {
            ["PATIENT"] = "00100020",
            ["STUDY"] = "0020000D",
            ["SERIES"] = "0020000E",
            ["IMAGE"] = "00080018"
        };

        private static SqliteConnection _index;

        public static void Main()
        {
            Start();
            Console.WriteLine($"PPACS stand-in on 127.0.0.1:{Config.TCPPort}, index {Config.Database}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens the index and listens; each connection is served on a thread of its own.
        /// </summary>
        public static void Start()
        {
            Config.LoadConfig();
            _index = new SqliteConnection(new SqliteConnectionStringBuilder {DataSource = Config.Database}.ToString());
            _index.Open();
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Archive.sql")), new JsonData());
            var listener = new TcpListener(IPAddress.Loopback, Config.TCPPort);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) {IsBackground = true}.Start();
                }
            }) {IsBackground = true}.Start();
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) {AutoFlush = true, NewLine = "\n"})
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var request = (JsonData) JsonData.decode(line);
                        string answer;
                        lock (_index)
                            answer = request.ContainsKey("Find") ? Find(request) : Bus(request);
                        if (answer != null) writer.WriteLine(answer);
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        private static string Bus(JsonData request)
        {
            var service = (string) request["Service"];
            var command = (uint) (double) request["Command"];
            var message = (string) request["Message"];
            var post = (bool) request["Post"];
            Console.WriteLine($"{(post ? "notice" : "command")} {request["Source"]} -> {service} {command}: {message}");
            if (post) return null;

            var response = "";
            bool result;
            try
            {
                result = service == "PPACS" && Handle(command, (JsonData) JsonData.decode(message), ref response);
            }
            catch (Exception e)
            {
                Console.WriteLine($"  failed: {e.Message}");
                result = false;
            }
            return JsonSerializer.Serialize(new {Result = result, Response = response});
        }

        private static bool Handle(uint command, JsonData message, ref string response)
        {
            switch (command)
            {
                case 201:
                    var column = new[] {"SOPInstanceUID", "SeriesInstanceUID", "StudyInstanceUID", "PatientID"}.First(message.ContainsKey);
                    response = JsonSerializer.Serialize(new {DicomFileName = FileNames(column, message)});
                    return true;
                case 300:
                case 7020:
                case 7021:
                case 7022:
                    return Store((string) message["FileName"], command);
                case 7010:
                    return Delete("PatientID", message);
                case 7011:
                    return Delete("StudyInstanceUID", message);
                case 7012:
                    return Delete("SeriesInstanceUID", message);
                case 7013:
                    return Delete("SOPInstanceUID", message);
                default:
                    if (!Updates.TryGetValue(command, out var update)) return false;
                    message.TryAdd("SOPInstanceUID", null);
                    message.TryAdd("FileName", null);
                    return Execute(update, message) > 0;
            }
        }

        /// <summary>
        /// Indexes the file: where it is (300), or copied (7020, 7022) or moved (7021) into the cache.
        /// </summary>
        private static bool Store(string fileName, uint command)
        {
            var values = DicomFile.Read(fileName);
            var image = new JsonData
            {
                ["SOPInstanceUID"] = values[0x00080018],
                ["SeriesInstanceUID"] = values[0x0020000E],
                ["StudyInstanceUID"] = values[0x0020000D],
                ["PatientID"] = values[0x00100020],
                ["PatientName"] = values.GetValueOrDefault(0x00100010u, ""),
                ["Modality"] = values.GetValueOrDefault(0x00080060u, ""),
                ["FileName"] = Path.GetFullPath(fileName)
            };
            if (command != 300)
            {
                var folder = Directory.CreateDirectory(Path.Combine(Config.CacheFolder, values[0x0020000D])).FullName;
                var cached = Path.Combine(folder, values[0x00080018] + ".dcm");
                if (command == 7021) File.Move(fileName, cached, true);
                else File.Copy(fileName, cached, true);
                image["FileName"] = cached;
            }
            Execute("INSERT OR REPLACE INTO Image (SOPInstanceUID, SeriesInstanceUID, StudyInstanceUID, PatientID, PatientName, Modality, FileName) " +
                    "VALUES ($SOPInstanceUID, $SeriesInstanceUID, $StudyInstanceUID, $PatientID, $PatientName, $Modality, $FileName)", image);
            Execute("INSERT OR IGNORE INTO Study (StudyInstanceUID) VALUES ($StudyInstanceUID)", image);
            Execute("INSERT OR IGNORE INTO Patient (PatientID) VALUES ($PatientID)", image);
            return true;
        }

        /// <summary>
        /// Deletes the images whose column holds the message's UID, their files in the cache, and
        /// the record of a deleted study or patient.
        /// </summary>
        private static bool Delete(string column, JsonData message)
        {
            foreach (var fileName in FileNames(column, message))
                if (fileName.StartsWith(Config.CacheFolder))
                    File.Delete(fileName);
            if (column == "PatientID")
                Execute("DELETE FROM Patient WHERE PatientID = $PatientID", message);
            if (column == "PatientID" || column == "StudyInstanceUID")
                Execute($"DELETE FROM Study WHERE StudyInstanceUID IN (SELECT StudyInstanceUID FROM Image WHERE {column} = ${column})", message);
            return Execute($"DELETE FROM Image WHERE {column} = ${column}", message) > 0;
        }

        private static List<string> FileNames(string column, JsonData message)
        {
            var fileNames = new List<string>();
            using (var command = Command($"SELECT FileName FROM Image WHERE {column} = ${column}", message))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    fileNames.Add(reader.GetString(0));
            return fileNames;
        }

        private static string Find(JsonData request)
        {
            var finds = (JsonArray) request["Find"];
            Console.WriteLine($"find {request["Source"]}: {JsonSerializer.Serialize(finds)}");
            var results = new List<Dictionary<string, string>>();
            foreach (JsonData criteria in finds)
                results.AddRange(FindRecords(criteria));
            return JsonSerializer.Serialize(new {Result = results});
        }

        /// <summary>
        /// One result per record at the criteria's level, filtered by each non-empty key that the
        /// index keeps, with the asked keys filled; at study level the modality is all the study's.
        /// </summary>
        private static IEnumerable<Dictionary<string, string>> FindRecords(JsonData criteria)
        {
            var level = (string) criteria["00080052"];
            var parameters = new JsonData {["level"] = level};
            var sql = $"SELECT {string.Join(", ", Columns.Values)} FROM Image " +
                      "JOIN Study ON Study.StudyInstanceUID = Image.StudyInstanceUID " +
                      "JOIN Patient ON Patient.PatientID = Image.PatientID WHERE 1 = 1";
            foreach (var key in criteria.Keys.Where(key => Columns.ContainsKey(key) && (string) criteria[key] != ""))
            {
                sql += $" AND {Columns[key]} = $k{key}";
                parameters["k" + key] = criteria[key];
            }

            var rows = new List<Dictionary<string, string>>();
            using (var command = Command(sql, parameters))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    rows.Add(Columns.Keys.Select((key, i) => (key, i)).ToDictionary(column => column.key, column => reader.GetString(column.i)));

            foreach (var record in rows.GroupBy(row => row[LevelKeys[level]]))
            {
                var result = criteria.Keys.ToDictionary(key => key, key => record.First().GetValueOrDefault(key, ""));
                result["00080052"] = level;
                if (level == "STUDY" && result.ContainsKey("00080060"))
                    result["00080060"] = string.Join("\\", record.Select(row => row["00080060"]).Distinct());
                yield return result;
            }
        }

        private static SqliteCommand Command(string sql, JsonData parameters)
        {
            var command = _index.CreateCommand();
            command.CommandText = sql;
            foreach (var parameter in parameters)
                command.Parameters.AddWithValue("$" + parameter.Key, parameter.Value ?? DBNull.Value);
            return command;
        }

        private static int Execute(string sql, JsonData parameters)
        {
            using (var command = Command(sql, parameters))
                return command.ExecuteNonQuery();
        }
    }
}
