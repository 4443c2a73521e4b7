-- The MetSat archive. Create with: sqlite3 metsat.db < Schema.sql
CREATE TABLE DataProducts (
    DataProductId TEXT PRIMARY KEY,
    Name TEXT,
    Match TEXT NOT NULL DEFAULT ''
);

CREATE TABLE DataItems (
    DataItemId INTEGER PRIMARY KEY AUTOINCREMENT,
    ImportSourceId TEXT,
    SatIntdesId TEXT,
    DataProductId TEXT,
    CaptureTime DATETIME,
    Name TEXT
);

CREATE INDEX DataItemsProductTime ON DataItems (DataProductId, CaptureTime);

CREATE TABLE DataItemFiles (
    DataItemFileId INTEGER PRIMARY KEY AUTOINCREMENT,
    DataItemId INTEGER,
    DataItemFileTypeId TEXT,
    Filename TEXT,
    CheckSum TEXT,
    Size INTEGER,
    Width INTEGER,
    Height INTEGER,
    Pixels INTEGER,
    Channel TEXT,
    Format TEXT,
    StoreExtention TEXT
);

CREATE INDEX DataItemFilesItem ON DataItemFiles (DataItemId);

-- Match runs on the first 35 characters of XRIT names, and on the whole of other names.
INSERT INTO DataProducts (DataProductId, Name, Match) VALUES
    ('EO_EUM_DAT_MSG_HRSEVIRI', 'SEVIRI High Rate, 0 Degrees*', '^H-000-MSG\d__-MSG\d________-'),
    ('EO_EUM_DAT_MSG_HRSEVIRI-IODC', 'SEVIRI High Rate, Indian Ocean', '^H-000-MSG\d__-MSG\d_IODC___-'),
    ('EO_EUM_DAT_MSG_LRSEVIRI', 'SEVIRI Low Rate, 0 Degrees', '^L-000-MSG\d__-MSG\d________-'),
    ('EO_EUM_DAT_MSG_CLM', 'Cloud Mask, 0 Degrees*', '^L-000-MSG\d__-MPEF________-CLMK_____'),
    ('EO_EUM_DAT_MSG_CLM-IODC', 'Cloud Mask, Indian Ocean', '^L-000-MSG\d__-MPEF_IODC___-CLMK_____'),
    ('EO_EUM_DAT_MULT_EARS-AVHRR', 'EARS AVHRR', '^avhrr_\d{8}_\d{6}_\w+\.hrp$'),
    ('EO_EUM_DAT_METOP_IASI_SST_', 'IASI Sea Surface Temperature', '');
