-- The thumbnail store that Helper reads and writes: one row a document, one row a page thumbnail.
CREATE TABLE Documents (
    ID uniqueidentifier NOT NULL DEFAULT (NEWID()) PRIMARY KEY,
    Name nvarchar(255) NULL,
    FileUrl nvarchar(2000) NOT NULL,
    InsertTime datetime NULL
);

CREATE TABLE Thumbnail (
    ID uniqueidentifier NOT NULL DEFAULT (NEWID()) PRIMARY KEY,
    DocumentID uniqueidentifier NOT NULL REFERENCES Documents (ID),
    PageNumber int NOT NULL,
    PageThumbnail varbinary(max) NULL,
    ThumbnailSize bigint NULL
);
