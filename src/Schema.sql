-- The service's databases, tables and login. Load as root: mysql < src/Schema.sql (safe to load again).
CREATE DATABASE IF NOT EXISTS SelraNia;
CREATE DATABASE IF NOT EXISTS SelraNiaArchive;

CREATE TABLE IF NOT EXISTS SelraNia.ServerSettings (
    Name VARCHAR(100) PRIMARY KEY,
    Value VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS SelraNia.Items (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Title VARCHAR(255),
    Folder VARCHAR(100) NOT NULL,
    IsClosed BOOLEAN NOT NULL
);

CREATE TABLE IF NOT EXISTS SelraNiaArchive.Items LIKE SelraNia.Items;

CREATE USER IF NOT EXISTS 'ArchiveService'@'localhost' IDENTIFIED BY 'ArchiveService';
GRANT SELECT, INSERT, UPDATE, DELETE ON SelraNia.* TO 'ArchiveService'@'localhost';
GRANT SELECT, INSERT, UPDATE, DELETE ON SelraNiaArchive.* TO 'ArchiveService'@'localhost';
