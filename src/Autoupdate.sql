-- Schema of the autoupdate client: its parameters, one row per Updateart, and its log.
CREATE TABLE AutoupdateParameter (
	Updateart integer PRIMARY KEY,
	AutomatischerUpdate boolean NOT NULL DEFAULT true,
	AutomatischeInstallation boolean NOT NULL DEFAULT true,
	Periodizitaet integer NOT NULL DEFAULT 0,
	LetzterUpdate timestamp,
	LetzterAutoupdate timestamp,
	InstallVersion text NOT NULL DEFAULT '',
	DownloadVersion text NOT NULL DEFAULT '0',
	InstallationAktiv boolean NOT NULL DEFAULT false,
	InstallationAktivSeit timestamp
);

-- AutoupdateLib.eUpdateart: 1 Programm, 2 Datenbank.
INSERT INTO AutoupdateParameter (Updateart) VALUES (1), (2);

CREATE TABLE AutoupdateLog (
	Datum timestamp NOT NULL,
	Application integer NOT NULL,
	Updateart integer NOT NULL,
	SozialleistungstraegerId integer NOT NULL,
	Identifikation text,
	WebServiceUrl text,
	DownloadURL text,
	Version text,
	UpdateVersion text,
	Status integer NOT NULL,
	Fehlermeldung text,
	InstallationAbgeschlossen boolean NOT NULL,
	Erfolg boolean NOT NULL
);
