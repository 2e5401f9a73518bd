CREATE TABLE tblProcedure (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    dllFile NVARCHAR(255) NOT NULL,
    className NVARCHAR(255) NOT NULL,
    procedureName NVARCHAR(255) NOT NULL
);

CREATE TABLE tblMessagePurposeConfiguration (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    RecipientId NVARCHAR(255) NOT NULL,
    MessagePurpose NVARCHAR(255) NOT NULL,
    IsActive BIT NOT NULL,
    ProcedureId INT NOT NULL
);

CREATE TABLE tblSend (
    id INT IDENTITY(1,1) PRIMARY KEY,
    msgpurpose_id INT NOT NULL,
    uri NVARCHAR(1000) NOT NULL,
    enterprise_id NVARCHAR(50) NOT NULL
);

CREATE TABLE tblXsltFile (
    id INT IDENTITY(1,1) PRIMARY KEY,
    msgpurpose_id INT NOT NULL
);

CREATE TABLE tblRecipientCountMsg (
    id INT IDENTITY(1,1) PRIMARY KEY,
    msgpurposeid INT NOT NULL
);

CREATE TABLE tblMsgFilter (
    id INT IDENTITY(1,1) PRIMARY KEY,
    msgpurpose_id INT NOT NULL,
    recipient_id NVARCHAR(255) NOT NULL,
    status INT NOT NULL
);

CREATE TABLE tblLogs (
    id INT IDENTITY(1,1) PRIMARY KEY,
    logfile NVARCHAR(1000) NOT NULL,
    datestamp DATETIME NOT NULL,
    msgpurpose_id INT NOT NULL
);

CREATE TABLE tblReprocessMessage_CM (
    id INT IDENTITY(1,1) PRIMARY KEY,
    sendid INT NOT NULL,
    filename NVARCHAR(1000) NOT NULL
);
