-- The database that DbHelper imports into: T-SQL batches separated by GO lines.
CREATE TABLE DeviceTypes (
    DeviceTypeId int IDENTITY(1,1) PRIMARY KEY,
    DeviceTypeIdentifier nvarchar(100) NOT NULL,
    DeviceTypeDescription nvarchar(255) NULL,
    IsDefault bit NOT NULL DEFAULT 0
);
CREATE TABLE Devices (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(100) NOT NULL,
    Identification nvarchar(100) NOT NULL,
    Type int NOT NULL,
    SerialNo nvarchar(100) NULL,
    DataUploadAllowed bit NOT NULL DEFAULT 0
);
CREATE TABLE Locations (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(100) NOT NULL
);
CREATE TABLE LocationDevices (
    LocationId int NOT NULL,
    DeviceId int NOT NULL,
    ValidTo datetime NULL
);
CREATE TABLE Idents (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(100) NOT NULL,
    Description nvarchar(255) NULL,
    ViewTypeId int NOT NULL
);
CREATE TABLE Units (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(100) NOT NULL,
    Description nvarchar(255) NULL
);
CREATE TABLE ResultTypes (
    Id int IDENTITY(1,1) PRIMARY KEY,
    IdentId int NOT NULL,
    UnitId int NOT NULL,
    ResultViewOperationId int NOT NULL
);
CREATE TABLE IdentGroups (
    IdentGroupId int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(100) NOT NULL
);
CREATE TABLE IdentGroupMembers (
    IdentGroupId int NOT NULL,
    ResultTypeId int NOT NULL,
    PRIMARY KEY (IdentGroupId, ResultTypeId)
);
CREATE TABLE PointResults (
    Id int IDENTITY(1,1) PRIMARY KEY,
    LocationId int NOT NULL,
    ResultTypeId int NOT NULL,
    Tint real NOT NULL
);
CREATE TABLE LastResults (
    Id int NOT NULL PRIMARY KEY,
    Timestamp datetime NOT NULL,
    Value float NOT NULL,
    Status int NOT NULL
);
CREATE TABLE ResultsImport (
    Id int NOT NULL,
    Timestamp datetime2 NOT NULL,
    Value float NOT NULL,
    Status int NOT NULL
);
CREATE TABLE Results (
    Id int NOT NULL,
    Timestamp datetime2 NOT NULL,
    Value float NOT NULL,
    Status int NOT NULL,
    PRIMARY KEY (Id, Timestamp)
);
CREATE TABLE AlarmsImport (
    Id int IDENTITY(1,1) PRIMARY KEY,
    DeviceId int NOT NULL,
    LocationId int NOT NULL,
    ResultTypeId int NOT NULL,
    Timestamp datetime2 NOT NULL,
    Value float NOT NULL,
    ConditionValue float NOT NULL,
    TFunction int NOT NULL,
    Num int NOT NULL,
    Status int NOT NULL,
    Condition int NOT NULL,
    Duration int NULL,
    IsPlanned bit NULL
);
CREATE TABLE Alarms (
    Id int IDENTITY(1,1) PRIMARY KEY,
    DeviceId int NOT NULL,
    LocationId int NOT NULL,
    ResultTypeId int NOT NULL,
    Timestamp datetime2 NOT NULL,
    Value float NOT NULL,
    ConditionValue float NOT NULL,
    TFunction int NOT NULL,
    Num int NOT NULL,
    Status int NOT NULL,
    Condition int NOT NULL,
    Duration int NULL,
    IsPlanned bit NULL,
    UNIQUE (DeviceId, LocationId, ResultTypeId, Timestamp, Num, Status)
);
CREATE TABLE LastAlarms (
    DeviceId int NOT NULL,
    LocationId int NOT NULL,
    ResultTypeId int NOT NULL,
    Timestamp datetime2 NOT NULL,
    Value float NOT NULL,
    ConditionValue float NOT NULL,
    TFunction int NOT NULL,
    Num int NOT NULL,
    Status int NOT NULL,
    Condition int NOT NULL,
    Duration int NULL
);
INSERT INTO IdentGroups (Name) VALUES ('*');
GO
CREATE PROCEDURE TruncateResultsImport AS
TRUNCATE TABLE ResultsImport;
GO
CREATE PROCEDURE MergeResults AS
SELECT MergeAction, ActionCount FROM (
    SELECT 'UPDATE' AS MergeAction, COUNT(*) AS ActionCount FROM ResultsImport AS I
    WHERE EXISTS (SELECT 1 FROM Results AS R WHERE R.Id = I.Id AND R.Timestamp = I.Timestamp)
    UNION ALL
    SELECT 'INSERT', COUNT(*) FROM ResultsImport AS I
    WHERE NOT EXISTS (SELECT 1 FROM Results AS R WHERE R.Id = I.Id AND R.Timestamp = I.Timestamp)
) AS Actions WHERE ActionCount > 0;
UPDATE Results SET Value = I.Value, Status = I.Status FROM ResultsImport AS I
WHERE I.Id = Results.Id AND I.Timestamp = Results.Timestamp;
INSERT INTO Results (Id, Timestamp, Value, Status)
SELECT I.Id, I.Timestamp, I.Value, I.Status FROM ResultsImport AS I
WHERE NOT EXISTS (SELECT 1 FROM Results AS R WHERE R.Id = I.Id AND R.Timestamp = I.Timestamp);
GO
CREATE PROCEDURE TruncateAlarmsImport AS
TRUNCATE TABLE AlarmsImport;
GO
CREATE PROCEDURE MergeAlarms AS
SELECT MergeAction, ActionCount FROM (
    SELECT 'UPDATE' AS MergeAction, COUNT(*) AS ActionCount FROM AlarmsImport AS I
    WHERE EXISTS (SELECT 1 FROM Alarms AS A WHERE A.DeviceId = I.DeviceId AND A.LocationId = I.LocationId AND A.ResultTypeId = I.ResultTypeId
        AND A.Timestamp = I.Timestamp AND A.Num = I.Num AND A.Status = I.Status)
    UNION ALL
    SELECT 'INSERT', COUNT(*) FROM AlarmsImport AS I
    WHERE NOT EXISTS (SELECT 1 FROM Alarms AS A WHERE A.DeviceId = I.DeviceId AND A.LocationId = I.LocationId AND A.ResultTypeId = I.ResultTypeId
        AND A.Timestamp = I.Timestamp AND A.Num = I.Num AND A.Status = I.Status)
) AS Actions WHERE ActionCount > 0;
UPDATE Alarms SET Value = I.Value, ConditionValue = I.ConditionValue, TFunction = I.TFunction, Condition = I.Condition,
    Duration = I.Duration, IsPlanned = I.IsPlanned
FROM AlarmsImport AS I
WHERE I.DeviceId = Alarms.DeviceId AND I.LocationId = Alarms.LocationId AND I.ResultTypeId = Alarms.ResultTypeId
    AND I.Timestamp = Alarms.Timestamp AND I.Num = Alarms.Num AND I.Status = Alarms.Status;
INSERT INTO Alarms (DeviceId, LocationId, ResultTypeId, Timestamp, Value, ConditionValue, TFunction, Num, Status, Condition, Duration, IsPlanned)
SELECT I.DeviceId, I.LocationId, I.ResultTypeId, I.Timestamp, I.Value, I.ConditionValue, I.TFunction, I.Num, I.Status, I.Condition, I.Duration, I.IsPlanned
FROM AlarmsImport AS I
WHERE NOT EXISTS (SELECT 1 FROM Alarms AS A WHERE A.DeviceId = I.DeviceId AND A.LocationId = I.LocationId AND A.ResultTypeId = I.ResultTypeId
    AND A.Timestamp = I.Timestamp AND A.Num = I.Num AND A.Status = I.Status);
