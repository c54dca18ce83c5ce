/*
 * Exercises LocalArchive, FlyArchive and StudyManager against one index that the static
 * constructor rebuilds from nothing. It deletes the database and cache folder, starts the program,
 * then files the seed images, with P2's written as implicit VR. Tests read results back in three
 * ways: through the archive's own calls, through DicomFind queries, or straight from the SQLite
 * database with Index. All tests share that one index, so several add patients of their own (P6,
 * P7, P8) instead of changing the seeded ones. Assertions on the shared MG study's label use
 * Contains where other tests may have added labels to it.
 */
using System.Collections.Generic;
using System.IO;
using BELROREL.DICOM;
using BELROREL.DICOMSDK.Archives;
using BELROREL.DICOMSDK.Common;
using BELROREL.DICOMSDK.ImageManager;
using BELROREL.DICOMSDK.ImageManager.DICOM;
using BELROREL.DICOMSDK.ImageObjects;
using Microsoft.Data.Sqlite;
using RDWePlus4.Common.DICOM.BIRADS;
using RDWePlus4.Common.DICOM.ImageLabels;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs of LocalArchive, FlyArchive and StudyManager against the archive stand-in, which
    /// starts on a new index holding two patients: P1 with an MG study of two images, P2 with a CT study.
    /// </summary>
    public class ArchiveTests
    {
        /// <summary>
        /// Each tag constant packs group and element into one uint, group in the high half, the
        /// form SetString takes.
        /// </summary>
        private const uint PatientTag = 0x00100020, StudyTag = 0x0020000D, SeriesTag = 0x0020000E;
        /// <summary>
        /// UIDs are built so each image UID extends its series UID and each series UID extends its
        /// study UID, which makes ownership readable in the asserts.
        /// </summary>
        private const string MgStudy = "1.2.3.1", MgSeries = "1.2.3.1.1", Mg1 = "1.2.3.1.1.1", Mg2 = "1.2.3.1.1.2";
        private const string CtStudy = "1.2.3.2", CtSeries = "1.2.3.2.1", Ct1 = "1.2.3.2.1.1";

        /// <summary>
        /// Static field initializers run before the static constructor body, so Config is already
        /// set when LoadConfig is called.
        /// </summary>
        private static readonly LocalPPACSConfig Config = LocalPPACSConfig.Instance;

        /// <summary>
        /// Runs once before the first test of the class, so every test sees the same index;
        /// clearing the database and cache first gives a new index each run.
        /// </summary>
        static ArchiveTests()
        {
            Config.LoadConfig();
            // File.Delete does nothing when the file is missing, while Directory.Delete throws,
            // hence the Exists check only for the folder.
            File.Delete(Config.Database);
            if (Directory.Exists(Config.CacheFolder)) Directory.Delete(Config.CacheFolder, true);
            PPACS.Program.Start();
            LocalArchive.AddFileToArchive(DicomFiles.Write("P1", MgStudy, MgSeries, Mg1, "MG"));
            LocalArchive.AddFileToArchive(DicomFiles.Write("P1", MgStudy, MgSeries, Mg2, "MG"));
            // The last flag writes this file with implicit VR, so the seed covers both encodings
            // that DicomFiles produces.
            LocalArchive.AddFileToArchive(DicomFiles.Write("P2", CtStudy, CtSeries, Ct1, "CT", true));
        }

        private static string Cached(string studyInstanceUID, string sopInstanceUID)
        {
            return Path.Combine(Config.CacheFolder, studyInstanceUID, sopInstanceUID + ".dcm");
        }

        /// <summary>
        /// Builds a bare query-result record holding only a level string (IMAGE, STUDY, PATIENT) in
        /// element 0x00080052 and one key, so a test can hand the archive a record that lacks the
        /// key of its own level.
        /// </summary>
        private static DicomDataSetHolder Holder(string level, uint tag, string uid)
        {
            var holder = new DicomDataSetHolder();
            holder.SetString(0x00080052, level);
            holder.SetString(tag, uid);
            return holder;
        }

        /// <summary>
        /// The first record that a find at the level returns for the key, with its label.
        /// </summary>
        private static DicomDataSetHolder Find(QueryLevels level, uint tag, string key)
        {
            // The key is the only match criterion; Add names one more element to return with each
            // record.
            var criteria = new QueryCriteria();
            criteria.SetString(tag, key);
            criteria.Add(0x0008, 0x0061);
            using (var find = new DicomFind {QueryLevel = level})
            {
                find.QueryCriteriaCollection.Add(criteria);
                // Indexing [0] throws when nothing matches, so callers must pass a key that exists
                // in the index.
                return find.GetResult()[0];
            }
        }

        private static string StudyLabel(string studyInstanceUID)
        {
            return DicomDataSetHolderHelper.GetLabel(Find(QueryLevels.Study, StudyTag, studyInstanceUID));
        }

        /// <summary>
        /// What the archive's index holds, by one UID.
        /// </summary>
        private static object Index(string sql, string uid)
        {
            // Reads the database file over a connection of its own, apart from the archive's
            // calls.
            using (var connection = new SqliteConnection($"Data Source={Config.Database}"))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                // The UID is bound as the $uid parameter that each query names, never spliced into
                // the SQL text.
                command.Parameters.AddWithValue("$uid", uid);
                // ExecuteScalar gives the first column of the first row, or null when no row
                // matches; Microsoft.Data.Sqlite returns integer columns as long, hence the 1L and
                // 0L the tests compare against.
                return command.ExecuteScalar();
            }
        }

        [Fact]
        public void FindsAnImagesFile()
        {
            Assert.Equal(Cached(MgStudy, Mg1), LocalArchive.Instance.GetFileName(Mg1));
        }

        [Fact]
        public void ListsTheFilesOfAPatientStudyOrSeries()
        {
            // P1 owns both MG images, so the count is 2 and the out list holds both cache paths.
            Assert.Equal(2, LocalArchive.Instance.GetFileNameByPatient("P1", out var patientFiles));
            Assert.Contains(Cached(MgStudy, Mg2), patientFiles);
            Assert.Equal(1, LocalArchive.Instance.GetFileNameByStudy(CtStudy, out _));
            Assert.Equal(2, LocalArchive.Instance.GetFileNameBySeries(MgSeries, out _));
        }

        [Fact]
        public void ListsTheFilesOfSeveralUIDs()
        {
            // UIDs joined by '|' are looked up one by one, and the paths come back in the order
            // given; at study level the two studies together hold 2 + 1 = 3 files.
            Assert.Equal(new[] {Cached(MgStudy, Mg1), Cached(CtStudy, Ct1)}, LocalArchive.Instance.GetFileName(QueryLevels.Image, Mg1 + "|" + Ct1));
            Assert.Equal(3, LocalArchive.Instance.GetFileName(QueryLevels.Study, MgStudy + "|" + CtStudy).Length);
        }

        [Fact]
        public void ListsTheFilesOfQueryResultsWalkingUpTheLevels()
        {
            // Neither record carries a key of its own level: the image record holds only a series
            // UID and the study record only a patient ID. They resolve to MgSeries' 2 files and
            // P2's 1 file, so the list gives 2 + 1 = 3.
            var image = Holder("IMAGE", SeriesTag, MgSeries);
            var study = Holder("STUDY", PatientTag, "P2");
            Assert.Equal(2, LocalArchive.Instance.GetFileName(image).Length);
            Assert.Equal(3, LocalArchive.Instance.GetFileName(new List<DicomDataSetHolder> {image, study}).Length);
        }

        [Fact]
        public void ChecksThatRecordsAreInTheArchive()
        {
            Assert.True(LocalArchive.Instance.IsExistPatient("P1"));
            Assert.True(LocalArchive.Instance.IsExistStudy(MgStudy));
            Assert.True(LocalArchive.Instance.IsExistSeries(CtSeries));
            Assert.True(LocalArchive.Instance.IsExistImage(Mg2));
            Assert.False(LocalArchive.Instance.IsExistStudy("9.9.9"));
        }

        [Fact]
        public void HandsFilesToTheArchive()
        {
            // Four images of one new patient P6, so the four ways of filing leave the seed records
            // alone.
            var added = DicomFiles.Write("P6", "1.2.6", "1.2.6.1", "1.2.6.1.1", "CT");
            var copied = DicomFiles.Write("P6", "1.2.6", "1.2.6.1", "1.2.6.1.2", "CT");
            var moved = DicomFiles.Write("P6", "1.2.6", "1.2.6.1", "1.2.6.1.3", "CT");
            var pushed = DicomFiles.Write("P6", "1.2.6", "1.2.6.1", "1.2.6.1.4", "CT");

            Assert.True(LocalArchive.AddFileToArchive(added));
            Assert.True(LocalArchive.CopyFileToArchive(copied));
            Assert.True(LocalArchive.MoveFileToArchive(moved));
            Assert.True(LocalArchive.PushDicomFileName(pushed));

            Assert.Equal(Cached("1.2.6", "1.2.6.1.1"), LocalArchive.Instance.GetFileName("1.2.6.1.1"));
            Assert.Equal(Cached("1.2.6", "1.2.6.1.2"), LocalArchive.Instance.GetFileName("1.2.6.1.2"));
            Assert.Equal(Cached("1.2.6", "1.2.6.1.3"), LocalArchive.Instance.GetFileName("1.2.6.1.3"));
            // The pushed file stays indexed at the path it was written to, while the other three
            // are filed into the cache.
            Assert.Equal(pushed, LocalArchive.Instance.GetFileName("1.2.6.1.4"));
            // Copy leaves its source file in place; move removes it.
            Assert.True(File.Exists(copied));
            Assert.False(File.Exists(moved));
        }

        [Fact]
        public void DeletesImagesSeriesStudiesAndPatients()
        {
            foreach (var (study, series, image) in new[] {("1.2.7.1", "1.2.7.1.1", "1"), ("1.2.7.1", "1.2.7.1.1", "2"), ("1.2.7.1", "1.2.7.1.2", "1"), ("1.2.7.2", "1.2.7.2.1", "1")})
                LocalArchive.AddFileToArchive(DicomFiles.Write("P7", study, series, series + "." + image, "CT"));
            // Path of the image in the other study, taken before any delete so the end can check
            // that DeletePatient removed the file as well.
            var last = LocalArchive.Instance.GetFileName("1.2.7.2.1.1");

            Assert.True(LocalArchive.DeleteImage("1.2.7.1.1.1"));
            Assert.False(LocalArchive.Instance.IsExistImage("1.2.7.1.1.1"));
            Assert.True(LocalArchive.Instance.IsExistSeries("1.2.7.1.1"));
            Assert.True(LocalArchive.DeleteSeries("1.2.7.1.1"));
            Assert.False(LocalArchive.Instance.IsExistSeries("1.2.7.1.1"));
            Assert.True(LocalArchive.DeleteStudy("1.2.7.1"));
            Assert.False(LocalArchive.Instance.IsExistStudy("1.2.7.1"));
            Assert.True(LocalArchive.Instance.IsExistPatient("P7"));
            Assert.True(LocalArchive.DeletePatient("P7"));
            Assert.False(LocalArchive.Instance.IsExistPatient("P7"));
            Assert.False(File.Exists(last));
        }

        [Fact]
        public void FindsFilesStraightFromTheIndex()
        {
            var files = new List<string>();
            Assert.Equal(Cached(MgStudy, Mg1), FlyArchive.Instance.GetFileName(Mg1));
            // The list is never cleared between calls; each call appends, so after 2 + 1 + 2 it
            // holds 5 paths.
            Assert.Equal(2, FlyArchive.Instance.GetFileNameByPatient("P1", files));
            Assert.Equal(1, FlyArchive.Instance.GetFileNameByStudy(CtStudy, files));
            Assert.Equal(2, FlyArchive.Instance.GetFileNameBySeries(MgSeries, files));
            Assert.Equal(5, files.Count);
            // Paths come back in the order the UIDs were given, CT first here.
            Assert.Equal(new[] {Cached(CtStudy, Ct1), Cached(MgStudy, Mg2)}, FlyArchive.Instance.GetFileName(QueryLevels.Image, Ct1 + "|" + Mg2));
            Assert.Equal(2, FlyArchive.Instance.GetFileName(Holder("IMAGE", SeriesTag, MgSeries)).Length);
        }

        [Fact]
        public void ChecksExistenceStraightFromTheIndex()
        {
            Assert.True(FlyArchive.Instance.IsExistImage(Ct1));
            Assert.True(FlyArchive.Instance.IsExistPatient("P2"));
            Assert.True(FlyArchive.Instance.IsExistSeries(MgSeries));
            Assert.True(FlyArchive.Instance.IsExistStudy(MgStudy));
            Assert.False(FlyArchive.Instance.IsExistImage("9.9.9"));
        }

        [Fact]
        public void AddsAndClearsAStudysTextLabels()
        {
            // BIRADS 2 is set first so the later clear can show that the category survives it.
            StudyManager.SetStudyBIRADSLabel(MgStudy, new BIRADSItem {Category = 2});
            StudyManager.SetStudyLabel(MgStudy, new DicomLabelItem(LabelType.STRING, "follow up"));
            // Contains rather than Equal, since the label also holds the BIRADS entry and perhaps
            // labels from other tests on this study.
            Assert.Contains("STRING:follow up", StudyLabel(MgStudy));

            // A null label removes the study's text labels but keeps its BIRADS category, leaving
            // exactly BIRADS:2.
            StudyManager.SetStudyLabel(MgStudy, null);
            Assert.Equal("BIRADS:2", StudyLabel(MgStudy));
        }

        [Fact]
        public void SetsAMammographyStudysBIRADSCarriedToItsPatient()
        {
            StudyManager.SetStudyBIRADSLabel(MgStudy, new BIRADSItem {Category = 4});
            Assert.Contains("BIRADS:4", StudyLabel(MgStudy));
            // The category set on the MG study also appears on its patient's record.
            Assert.Contains("BIRADS:4", DicomDataSetHolderHelper.GetLabel(Find(QueryLevels.Patient, PatientTag, "P1")));

            // The patient takes the category just set, not one that an earlier study of theirs holds.
            LocalArchive.AddFileToArchive(DicomFiles.Write("P8", "1.2.8.1", "1.2.8.1.1", "1.2.8.1.1.1", "MG"));
            // P8 gets two MG studies of its own, so the seeded P1 keeps its category.
            LocalArchive.AddFileToArchive(DicomFiles.Write("P8", "1.2.8.2", "1.2.8.2.1", "1.2.8.2.1.1", "MG"));
            StudyManager.SetStudyBIRADSLabel("1.2.8.1", new BIRADSItem {Category = 2});
            StudyManager.SetStudyBIRADSLabel("1.2.8.2", new BIRADSItem {Category = 5});
            Assert.Equal("BIRADS:5", DicomDataSetHolderHelper.GetLabel(Find(QueryLevels.Patient, PatientTag, "P8")));
        }

        [Fact]
        public void SendsAQueryResultsLabelsBack()
        {
            // A study record returned by a find gets a new label and is handed back; SetLabel
            // writes that label to the index.
            var study = Find(QueryLevels.Study, StudyTag, CtStudy);
            DicomDataSetHolderHelper.SetLabel(study, "STRING:sent back");
            StudyManager.SetLabel(study);
            Assert.Equal("STRING:sent back", StudyLabel(CtStudy));
        }

        [Fact]
        public void LocksAndUnlocksStudiesAndPatients()
        {
            // Locked is read from the Study and Patient tables directly: 1 after a lock, 0 after
            // an unlock.
            const string studyLocked = "SELECT Locked FROM Study WHERE StudyInstanceUID = $uid";
            const string patientLocked = "SELECT Locked FROM Patient WHERE PatientID = $uid";
            StudyManager.LockStudy(MgStudy);
            Assert.Equal(1L, Index(studyLocked, MgStudy));
            StudyManager.UnlockStudy(MgStudy);
            Assert.Equal(0L, Index(studyLocked, MgStudy));
            StudyManager.LockPatient("P2");
            Assert.Equal(1L, Index(patientLocked, "P2"));
            StudyManager.UnlockPatient("P2");
            Assert.Equal(0L, Index(patientLocked, "P2"));
        }

        [Fact]
        public void SetsAStudysStatus()
        {
            // The status is stored as the given text.
            Assert.True(StudyManager.UpdateStudyStatus(CtStudy, "Read"));
            Assert.Equal("Read", Index("SELECT Status FROM Study WHERE StudyInstanceUID = $uid", CtStudy));
        }

        [Fact]
        public void UpdatesPatientAndStudyRecords()
        {
            // The Study is built from a found record, so it carries the real keys, with only Label
            // changed.
            var study = new Study(Find(QueryLevels.Study, StudyTag, CtStudy)) {Label = "STRING:study record"};
            Assert.True(StudyManager.UpdateStudy(study));
            Assert.Equal("STRING:study record", StudyLabel(CtStudy));

            // The patient goes back as a raw query result, not as a Patient object.
            var patient = Find(QueryLevels.Patient, PatientTag, "P2");
            DicomDataSetHolderHelper.SetLabel(patient, "STRING:patient record");
            Assert.True(StudyManager.UpdatePatient(patient));
            Assert.Equal("STRING:patient record", Index("SELECT Label FROM Patient WHERE PatientID = $uid", "P2"));
        }

        [Fact]
        public void AsksForThumbnails()
        {
            // Icon becomes 1 once a thumbnail exists; ForceCreateIcon is tried on the other image.
            const string icon = "SELECT Icon FROM Image WHERE SOPInstanceUID = $uid";
            Assert.True(StudyManager.CreateIcon(Ct1));
            Assert.Equal(1L, Index(icon, Ct1));
            Assert.True(StudyManager.ForceCreateIcon(Mg2));
            Assert.Equal(1L, Index(icon, Mg2));
        }

        [Fact]
        public void CompressesAndDecompressesImagesAndFiles()
        {
            const string compressed = "SELECT Compressed FROM Image WHERE SOPInstanceUID = $uid";
            // Compressed flips to 1 and back to 0. The file variants take a cache path and update
            // the row of the image filed at that path.
            Assert.True(StudyManager.Compress(Mg1));
            Assert.Equal(1L, Index(compressed, Mg1));
            Assert.True(StudyManager.Decompress(Mg1));
            Assert.Equal(0L, Index(compressed, Mg1));
            Assert.True(StudyManager.CompressFile(Cached(CtStudy, Ct1)));
            Assert.Equal(1L, Index(compressed, Ct1));
            Assert.True(StudyManager.DecompressFile(Cached(CtStudy, Ct1)));
            Assert.Equal(0L, Index(compressed, Ct1));
        }

        [Fact]
        public void ANullEmptyOrMissingFileNameGivesFalse()
        {
            // Every one of the six calls refuses each name: null, empty, and a path in the temp
            // folder that was never written.
            foreach (var fileName in new[] {null, "", Path.Combine(DicomFiles.Folder, "missing.dcm")})
            {
                Assert.False(LocalArchive.AddFileToArchive(fileName));
                Assert.False(LocalArchive.CopyFileToArchive(fileName));
                Assert.False(LocalArchive.MoveFileToArchive(fileName));
                Assert.False(LocalArchive.PushDicomFileName(fileName));
                Assert.False(StudyManager.CompressFile(fileName));
                Assert.False(StudyManager.DecompressFile(fileName));
            }
        }

        [Fact]
        public void AnUnknownStudyOrImageIsNotChanged()
        {
            // 9.9.9 and P9 match nothing in the index, so every call reports false.
            Assert.False(StudyManager.UpdateStudyStatus("9.9.9", "Read"));
            Assert.False(StudyManager.UpdateStudy(new Study(Holder("STUDY", StudyTag, "9.9.9"))));
            Assert.False(StudyManager.UpdatePatient(new Patient(Holder("PATIENT", PatientTag, "P9"))));
            Assert.False(StudyManager.CreateIcon("9.9.9"));
            Assert.False(StudyManager.ForceCreateIcon("9.9.9"));
            Assert.False(StudyManager.Compress("9.9.9"));
            Assert.False(StudyManager.Decompress("9.9.9"));
        }

        [Fact]
        public void StudyLabelsAreAddedOnceAndOnlyMammographyGetsACategory()
        {
            var label = new DicomLabelItem(LabelType.STRING, "once");
            // Adding the same text label twice keeps one copy: splitting the label on \ must give
            // exactly one STRING:once.
            StudyManager.SetStudyLabel(MgStudy, label);
            StudyManager.SetStudyLabel(MgStudy, label);
            Assert.Single(StudyLabel(MgStudy).Split('\\'), "STRING:once");

            var before = StudyLabel(MgStudy);
            // A category of -1 leaves the label as it was.
            StudyManager.SetStudyBIRADSLabel(MgStudy, new BIRADSItem {Category = -1});
            Assert.Equal(before, StudyLabel(MgStudy));

            // Only MG studies take a category, so the CT study's label gets no BIRADS entry.
            StudyManager.SetStudyBIRADSLabel(CtStudy, new BIRADSItem {Category = 3});
            Assert.DoesNotContain("BIRADS", StudyLabel(CtStudy));
        }
    }
}
