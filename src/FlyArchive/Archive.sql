-- The local archive's index: one row per image, and the records of studies and patients.
CREATE TABLE IF NOT EXISTS Image (
    SOPInstanceUID TEXT PRIMARY KEY,
    SeriesInstanceUID TEXT NOT NULL,
    StudyInstanceUID TEXT NOT NULL,
    PatientID TEXT NOT NULL,
    PatientName TEXT NOT NULL DEFAULT '',
    Modality TEXT NOT NULL DEFAULT '',
    FileName TEXT NOT NULL,
    Icon INTEGER NOT NULL DEFAULT 0,
    Compressed INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Study (
    StudyInstanceUID TEXT PRIMARY KEY,
    Label TEXT NOT NULL DEFAULT '',
    Status TEXT NOT NULL DEFAULT '',
    Locked INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Patient (
    PatientID TEXT PRIMARY KEY,
    Label TEXT NOT NULL DEFAULT '',
    Locked INTEGER NOT NULL DEFAULT 0
);
