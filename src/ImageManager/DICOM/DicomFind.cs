using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BELROREL.DICOM;
using BELROREL.DICOMSDK.Common;
using BELROREL.DICOMSDK.ImageManager.ServiceBUS;
using BELROREL.DICOMSDK.ServiceBusMessage.Json;

namespace BELROREL.DICOMSDK.ImageManager.DICOM
{
    /// <summary>
    /// A find on the local archive: each criteria data set is matched at its level, and the
    /// matches of all of them come back as data sets.
    /// </summary>
    public class DicomFind : IDisposable
    {
        private readonly BusConnection connection;

        protected string SourceID = "DicomFind";

        public List<QueryCriteria> QueryCriteriaCollection { get; } = new List<QueryCriteria>();

        /// <summary>
        /// The level of each criteria data set that has no (0008,0052) of its own.
        /// </summary>
        public QueryLevels QueryLevel { get; set; }

        /// <summary>
        /// Asks the archive at 127.0.0.1:TCPPort.
        /// </summary>
        public DicomFind()
        {
            LocalPPACSConfig.Instance.LoadConfig();
            connection = new BusConnection("127.0.0.1", LocalPPACSConfig.Instance.TCPPort);
        }

        protected DicomFind(string host, int port)
        {
            connection = new BusConnection(host, port);
        }

        public List<DicomDataSetHolder> GetResult()
        {
            var find = new List<Dictionary<string, string>>();
            foreach (var criteria in QueryCriteriaCollection)
            {
                if (criteria.GetString(0x00080052) == null)
                    DicomDataSetHolderHelper.SetQueryLevels(criteria, QueryLevel);
                find.Add(criteria.Elements.ToDictionary(element => element.Key.ToString("X8"), element => element.Value));
            }

            var answer = (JsonData) JsonData.decode(connection.Request(JsonSerializer.Serialize(new {Source = SourceID, Find = find})));
            var holders = new List<DicomDataSetHolder>();
            foreach (JsonData result in (JsonArray) answer["Result"])
            {
                var holder = new DicomDataSetHolder();
                foreach (var element in result)
                    holder.SetString(Convert.ToUInt32(element.Key, 16), (string) element.Value);
                holders.Add(holder);
            }
            return holders;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
