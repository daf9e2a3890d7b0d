-- Schema of the station database NANDFlash/Zenvibex/ChStat.udb (and of ChStat.original.udb,
-- which replaces a corrupted one). Times are UTC unless the column name says Local.

CREATE TABLE Charging (
	ChargingId INTEGER PRIMARY KEY,
	"Start" DATETIME,
	"End" DATETIME NULL,
	UserId INTEGER,
	ChargedAmount FLOAT NULL,
	ChargingCosts FLOAT NULL,
	PercentInLowTariff FLOAT NULL
);

CREATE TABLE ConsumedEnergy (
	ConsumedEnergyId INTEGER PRIMARY KEY,
	ChargingId INTEGER NULL,
	TStamp DATETIME,
	EnergyActive FLOAT,
	TariffTypeId SMALLINT,
	Cost FLOAT,
	TStampLocal DATETIME
);

CREATE TABLE ConsumedEnergySums (
	LocalDate DATETIME,
	TariffTypeId INTEGER,
	ConsumedEnergy FLOAT,
	Costs FLOAT
);

CREATE TABLE Events (
	ID INTEGER PRIMARY KEY,
	EventType INTEGER,
	EventValue VARCHAR(2000),
	TStamp DATETIME
);

CREATE TABLE ChargingScheduleLocal (
	ScheduleTypeId INTEGER,
	Hour SMALLINT,
	ChargingCurrent SMALLINT
);

CREATE TABLE "User" (
	UserId INTEGER PRIMARY KEY,
	"Name" VARCHAR(255),
	IdentificationTypeId SMALLINT,
	IdentificationCode VARCHAR(255),
	"Status" SMALLINT,
	CreatedOn DATETIME
);

-- User 1 is the station's own user: chargings without a known user are recorded under it.
-- It has no identification (type 0), so no card finds it.
INSERT INTO "User" (UserId, "Name", IdentificationTypeId, IdentificationCode, "Status", CreatedOn)
	VALUES (1, 'unknown', 0, '', 1, '2000-01-01 00:00:00.000000');
