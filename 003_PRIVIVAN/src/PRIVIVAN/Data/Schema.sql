-- Schema of the diagnostic database, as the SQL in Brivetia_EFI_DataLayer_DB3.cs reads it.
-- The program creates a new database from this file when the configured file is absent.

-- Translation table. GetLanguageTableName() always returns "Language" for every culture.
-- Must NOT gain columns named SourceTag, OutputStateTest_ID, StepNumber, Code, EFI_ECU_ID
-- (unqualified names in queries that join Language or SELECT * FROM Language).
CREATE TABLE Language (
    TagName      TEXT PRIMARY KEY,   -- tag, e.g. 'EFI_...' for data items
    TagString    TEXT,               -- read only by GetDescriptionByTagName
    Description  TEXT                -- translated text read by all other queries
);

CREATE TABLE EFI_Resources (
    ResourceTag    TEXT PRIMARY KEY,
    ResourceValue  TEXT,             -- icon file name (GetECUApplicationIconFilename)
    IconBlob       TEXT              -- read with ToString() (GetECUIconFromDataItemId)
);

CREATE TABLE EFI_Application (
    EFI_Application_ID          INTEGER PRIMARY KEY,
    ECUDescriptionAbbreviation  TEXT,   -- -> Language.TagName
    ApplicationImageTag         TEXT,   -- -> EFI_Resources.ResourceTag
    ECUIconTag                  TEXT    -- self-join target: AppIcon.ECUIconTag = ApplicationImageTag
);

CREATE TABLE EFI_ECUInstanceStatusTable (
    EFI_ECUInstanceStatus_id  INTEGER PRIMARY KEY,
    ECUInstanceStatusType     TEXT
);

CREATE TABLE EFI_ECU (
    EFI_ECU_ID                 INTEGER PRIMARY KEY,
    EFI_Vehicle_ID             INTEGER,  -- -> EFI_Vehicle
    Application_ID             INTEGER,  -- -> EFI_Application.EFI_Application_ID
    ECUInstanceDescriptionTag  TEXT,     -- -> Language.TagName
    ECUInstanceStatusTag       TEXT,     -- -> Language.TagName
    ECUInstanceStatusType      INTEGER,  -- -> EFI_ECUInstanceStatusTable.EFI_ECUInstanceStatus_id
    ECUInstanceStartAddress    TEXT,
    ECUInstanceDataLength      INTEGER,  -- parsed as base-10 integer
    ECUInstanceDisplayMethod   TEXT      -- e.g. 'hex|decimal'
);

CREATE TABLE EFI_Vehicle (
    EFI_Vehicle_ID   INTEGER PRIMARY KEY,
    EFI_ECU_ID       INTEGER,   -- primary ECU -> EFI_ECU.EFI_ECU_ID
    ECUTypeTag       TEXT,
    ProductLine      TEXT,
    ModelYear        TEXT,      -- e.g. '2016'; compared as text
    Model            TEXT,      -- model number; exact '=' and LIKE 'x%' lookups
    MfgPartNum       TEXT,      -- "spec" / manufacturing number
    BrandTag         TEXT,
    ReleaseLevel     INTEGER,   -- compared with an access level (3 or 4 from Engine_Selection_Screen)
    IsDefault        INTEGER,   -- 1 = listed by GetAllVehiclesSorted
    W3Url            TEXT,      -- manual URL (Manual_Screen)
    EngineImagePath  TEXT
);

CREATE TABLE EFI_VehicleCalibrationExpirationDate (
    EFI_Vehicle_ID  INTEGER,    -- -> EFI_Vehicle
    ExpirationDate  TEXT        -- 'yyyy-MM-dd', compared as text with '<'
);

CREATE TABLE Mfgnumbycarb (
    Spec         TEXT,
    ModelNumber  TEXT
);

-- Trouble codes per ECU application. Must NOT have Vehicle_ID, SourceTag, UsageModeTag
-- (unqualified in GetURLDTC/GetURLBDTC).
CREATE TABLE EFI_CodeByEcuApplication (
    EFI_CodeByApp_ID  INTEGER PRIMARY KEY,
    ID                TEXT,      -- "code number" (GetTroubleCodeFromCodeNumber: ID='...')
    Application_ID    INTEGER,   -- compared with the 'ecuid' argument
    Code              TEXT,      -- DTC text, e.g. 'P0123'
    ConversionType    INTEGER,   -- 1 = row carries SPN/FMI
    SPN               INTEGER,
    FMI               INTEGER
);

-- Must NOT have Code, OutputStateTest_ID, StepNumber.
CREATE TABLE DescriptionSource (
    DescriptionSourceID  INTEGER PRIMARY KEY,
    SourceTag            TEXT,     -- -> Language.TagName
    SourceValue          INTEGER,  -- matched with OutputStateTestCmd.Output_ID
    SourceType           INTEGER   -- <= 0 or NULL kept by GetAllTestCommands
);

-- Must NOT have Code.
CREATE TABLE EFI_CodeSetByVehicle (
    EFI_CodeByApp_ID  INTEGER,   -- -> EFI_CodeByEcuApplication
    Vehicle_ID        INTEGER,   -- -> EFI_Vehicle
    CodeDescSrc_ID    INTEGER    -- -> DescriptionSource.DescriptionSourceID
);

CREATE TABLE CodeSetLocationOverride (
    CodeSetID     INTEGER,   -- -> EFI_CodeByEcuApplication.EFI_CodeByApp_ID
    Vehicle_ID    INTEGER,   -- vehicle id, or -1 = any vehicle
    SourceTag     INTEGER,   -- queries require -1
    UsageModeTag  INTEGER,   -- 0 = GetURLDTC, 1 = GetURLBDTC (manual section)
    LanguageTag   TEXT,      -- -> Language.TagName
    URL           TEXT       -- absolute image URL (TC_Details_Screen)
);

-- Must NOT have a column named TagName (GetDataItems(int) reads unqualified TagName from Lang).
CREATE TABLE EFI_DataItem (
    EFI_DataItem_ID                  INTEGER PRIMARY KEY,
    DataItem_ID                      INTEGER,  -- returned as the item id by GetDataItems(int address)
    ECU_ID                           INTEGER,  -- -> EFI_ECU.EFI_ECU_ID
    EFI_ECU_ID                       INTEGER,  -- -> EFI_ECU.EFI_ECU_ID (used by *ForECUs and GetCanId)
    EFI_Vehicle_ID                   INTEGER,  -- -> EFI_Vehicle (GetAllECUID_Ids)
    Application_ID                   INTEGER,  -- -> EFI_Application
    DataItemName                     TEXT,
    IoMsgAltName                     TEXT,     -- -> EFI_DataItem.DataItemName (Alt join)
    DataItemDescriptionAbbreviation  TEXT,     -- -> Language.TagName ('EFI_%')
    DataItemAdditionalInformation    TEXT,
    DataItemUnits                    TEXT,     -- -> Units.UnitsTagString
    EFI_Units_ID                     INTEGER,  -- -> EFI_UnitsByEFI_Unit.UnitsPropertiesID
    UnitsToBeConvertedTagString      TEXT,
    UnitMapping_ID                   INTEGER,
    IsNotAccessible                  INTEGER,  -- 0 = every access level, n = only level n
    IsDefault                        INTEGER,  -- 1 = default item
    ECUAddress                       TEXT,     -- hex text, e.g. '18' -> 24
    RequestID                        INTEGER
);

CREATE TABLE EFI_DataLabel (
    EFI_DataLabel_ID  INTEGER PRIMARY KEY,
    IoMsgStartOffset  INTEGER,
    IoMsgBitLength    INTEGER
);

CREATE TABLE EFI_DataItemInputSignal (
    DataItem_ID       INTEGER,   -- -> EFI_DataItem (GetAllFreezeFrameItems)
    EFI_DataItem_ID   INTEGER,   -- -> EFI_DataItem (GetVINAndModelNumberECUIDItems)
    ECU_ID            INTEGER,   -- -> EFI_ECU
    EFI_DataLabel_ID  INTEGER    -- -> EFI_DataLabel
);

CREATE TABLE EFI_VehicleHistoricalData (
    DataItem_ID   INTEGER,   -- -> EFI_DataItem
    Vehicle_ID    INTEGER,   -- compared with the 'ecuid' argument
    IsDefault     INTEGER,
    PIDNumberTag  INTEGER,   -- queries require 1569
    PageNumber    INTEGER
);

CREATE TABLE Units (
    UnitsTagString  TEXT
);

CREATE TABLE EFI_UnitsByEFI_Unit (
    UnitsPropertiesID  INTEGER PRIMARY KEY,
    UnitsTagString     TEXT      -- must be stored lower case (UnitConvert lowercases its arguments)
);

CREATE TABLE EFI_UnitsConversion (
    FromUnitsID  INTEGER,   -- -> EFI_UnitsByEFI_Unit.UnitsPropertiesID
    ToUnitsID    INTEGER,   -- -> EFI_UnitsByEFI_Unit.UnitsPropertiesID
    ScaleValue   REAL,
    Offset       REAL       -- result = value * ScaleValue + Offset
);

CREATE TABLE EFI_DetailedDataEnum (
    EFI_DataItem_ID  INTEGER,   -- -> EFI_DataItem
    RawValue         INTEGER,
    Description      TEXT       -- -> Language.TagName
);

-- Must NOT share Output_ID or TestName with EFI_ControllerModeBySource / EFI_CommandSource.
CREATE TABLE OutputStateTest (
    OutputStateTest_ID  INTEGER PRIMARY KEY,
    Vehicle_ID          INTEGER,
    TestName            TEXT,      -- sort key only
    FailDescriptionTag  TEXT,      -- -> Language.TagName
    TestDescriptionTag  TEXT,      -- -> Language.TagName
    ModeEnabledList     TEXT,      -- translated and returned as the test's display name
    IsNotAccessible     INTEGER,
    Output_ID           INTEGER    -- NULL for tests listed by GetTests
);

CREATE TABLE EFI_CommandSource (
    EFI_CommandSource_ID  INTEGER PRIMARY KEY,
    CommandSourceTag      TEXT     -- 'Brivetia_TEST'
);

CREATE TABLE EFI_ControllerModeBySource (
    EFI_Vehicle_ID        INTEGER,
    EFI_CommandSource_ID  INTEGER,
    IsNotAccessible       INTEGER
);

-- Must NOT have SourceTag.
CREATE TABLE OutputStateTestCmd (
    OutputStateTestCmd_ID     INTEGER PRIMARY KEY,
    OutputStateTest_ID        INTEGER,   -- -> OutputStateTest
    EFI_DataItem_ID           INTEGER,
    Output_ID                 INTEGER,   -- -> DescriptionSource.SourceValue
    StepNumber                INTEGER,
    StepPassConditionMinimum  INTEGER,
    StepPassConditionMaximum  INTEGER,
    StepDelaysTimeMS          INTEGER,
    StepDelaysHoldTimeMS      INTEGER
);

-- GetDataItemTableLookupValue(table_name, raw) reads a table the caller names, of the shape
--     CREATE TABLE <name> (RawData REAL, PhysicalData REAL);
-- with rows stored in ascending RawData order (its ">=" query has no ORDER BY).
