// The library's example: hands DICOM files to the local archive, then finds every image it holds
// and works on each image's study. Run it beside the archive, from the same folder.
using System;
using BELROREL.DICOM;
using BELROREL.DICOMSDK.Archives;
using BELROREL.DICOMSDK.Common;
using BELROREL.DICOMSDK.ImageManager.DICOM;
using RDWePlus4.Common.DICOM.BIRADS;
using RDWePlus4.Common.DICOM.ImageLabels;

foreach (var fileName in args)
    Console.WriteLine($"{fileName}: added {LocalArchive.AddFileToArchive(fileName)}");

var criteria = new QueryCriteria();
// Both keys get empty values, so the find filters on nothing and only asks for these two UIDs
// back. Add returns the combined tag, for example group 0x0008 with element 0x0018 gives
// 0x00080018, which is the key read from each result below.
var sopInstanceUIDTag = criteria.Add(0x0008, 0x0018);
var studyInstanceUIDTag = criteria.Add(0x0020, 0x000D);
// The criteria hold no (0008,0052), so GetResult writes IMAGE into them from QueryLevel before
// sending. The using declaration disposes the bus connection when the program ends.
using var find = new DicomFind {QueryLevel = QueryLevels.Image};
find.QueryCriteriaCollection.Add(criteria);

foreach (var image in find.GetResult())
{
    // GetString gives null for a tag the result lacks, so either UID used below can be null.
    var sopInstanceUID = image.GetString(sopInstanceUIDTag);
    var studyInstanceUID = image.GetString(studyInstanceUIDTag);
    Console.WriteLine($"image {sopInstanceUID}");
    Console.WriteLine($"  LocalArchive file: {LocalArchive.Instance.GetFileName(sopInstanceUID)}");
    Console.WriteLine($"  FlyArchive file:   {FlyArchive.Instance.GetFileName(sopInstanceUID)}");
    Console.WriteLine($"  study {studyInstanceUID} exists: {LocalArchive.Instance.IsExistStudy(studyInstanceUID)}");

    StudyManager.SetStudyLabel(studyInstanceUID, new DicomLabelItem(LabelType.STRING, "example"));
    StudyManager.SetStudyBIRADSLabel(studyInstanceUID, new BIRADSItem {Category = 2});
    StudyManager.LockStudy(studyInstanceUID);
    Console.WriteLine("  labelled, given BI-RADS 2 if mammography, and locked");
    Console.WriteLine($"  status set: {StudyManager.UpdateStudyStatus(studyInstanceUID, "Reviewed")}");
    Console.WriteLine($"  thumbnail asked: {StudyManager.CreateIcon(sopInstanceUID)}");
}
