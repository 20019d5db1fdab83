-- Stand-in for the recorder's database (a Windows PVR's SQLite file npvr.db3): the tables and
-- columns that paso_3101 and paso_3102 use, with two channels and one analog card.
CREATE TABLE IF NOT EXISTS CHANNEL (OID INTEGER PRIMARY KEY, name TEXT, number INTEGER);
CREATE TABLE IF NOT EXISTS CAPTURE_SOURCE (OID INTEGER PRIMARY KEY, name TEXT);
CREATE TABLE IF NOT EXISTS SCHEDULED_RECORDING (
  oid INTEGER PRIMARY KEY AUTOINCREMENT, channel_oid INTEGER, capture_source_oid INTEGER,
  start_time TEXT, end_time TEXT, status INTEGER, name TEXT, recurrence_oid INTEGER,
  channel_name TEXT, filename TEXT, event_details TEXT, failure_reason TEXT,
  pre_padding INTEGER, post_padding INTEGER, quality INTEGER);
INSERT OR IGNORE INTO CHANNEL (OID, name, number) VALUES (11, 'Canal 13', 13), (12, 'Canal 7', 7);
INSERT OR IGNORE INTO CAPTURE_SOURCE (OID, name) VALUES (21, 'Hauppauge Analog Capture 1'), (22, 'Digital Tuner');
