using BELROREL.DICOMSDK.ImageManager.DICOM;

namespace BELROREL.DICOMSDK.ImageManager.ServiceBUS
{
    /// <summary>
    /// A find on the archive at the given host and port, under the source ID of its caller.
    /// </summary>
    public class BUSFind : DicomFind
    {
        public BUSFind(string host, int port) : base(host, port)
        {
            SourceID = "BUSFind";
        }

        public void SetSourceID(string sourceID)
        {
            SourceID = sourceID;
        }
    }
}
