-- The central database: the licence tables (CallaTia) and the tenant list (Mandanten_Support).
CREATE DATABASE IF NOT EXISTS mandanten;
USE mandanten;

CREATE TABLE IF NOT EXISTS lizenzen_v4 (
	LizenzCode INT NOT NULL,
	Programm INT NOT NULL,
	Lizenzen INT NOT NULL DEFAULT 0,
	aBezeichnung VARCHAR(100) NOT NULL DEFAULT '',
	PRIMARY KEY (LizenzCode, Programm)
);

CREATE TABLE IF NOT EXISTS aktive_lizenzen_v4 (
	LizenzCode INT NOT NULL,
	Programm INT NOT NULL,
	UID VARCHAR(40) NOT NULL,
	aUser VARCHAR(100) NOT NULL DEFAULT '',
	UserID INT NOT NULL DEFAULT 0,
	aMandant VARCHAR(100) NOT NULL DEFAULT '',
	dateAktiviert DATETIME NULL,
	MandConnID INT NOT NULL DEFAULT 0,
	dateAlive DATETIME NULL,
	aBezeichnung VARCHAR(100) NOT NULL DEFAULT '',
	aSprache VARCHAR(20) NULL,
	KEY (LizenzCode, UID, aMandant, UserID)
);

CREATE TABLE IF NOT EXISTS seckeytable_v4 (
	Key1 VARCHAR(100) NOT NULL,
	Key2 INT NOT NULL,
	dateValidTo DATETIME NULL,
	aName VARCHAR(100) NOT NULL DEFAULT '',
	blobLicense BLOB NULL,
	PRIMARY KEY (Key1, Key2)
);

CREATE TABLE IF NOT EXISTS mandanten (
	MandantID INT NOT NULL AUTO_INCREMENT,
	aName VARCHAR(100) NOT NULL DEFAULT '',
	aDbName VARCHAR(64) NOT NULL DEFAULT '',
	aHostname_IP VARCHAR(100) NOT NULL DEFAULT '',
	Port INT NOT NULL DEFAULT 3306,
	eInterface VARCHAR(20) NOT NULL DEFAULT 'MySQL_Direct',
	aFenvitoVersion VARCHAR(20) NOT NULL DEFAULT '',
	aClientVersion VARCHAR(20) NOT NULL DEFAULT '',
	aBeschreibung VARCHAR(255) NOT NULL DEFAULT '',
	bSperre TINYINT(1) NOT NULL DEFAULT 0,
	PRIMARY KEY (MandantID)
);

GRANT SELECT, INSERT, UPDATE, DELETE ON mandanten.* TO 'client'@'%';
GRANT SELECT, INSERT, UPDATE, DELETE ON mandanten.* TO 'client'@'localhost';
