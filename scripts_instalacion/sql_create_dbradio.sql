-- Radio tables: db_sarv_radio (paso_5551 runs this file on it); setup runs it on
-- db_quasario_radio and db_sarv_tv too.
CREATE TABLE IF NOT EXISTS tbl_log (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Paso INT,
  Mensaje VARCHAR(2000),
  IDComputadora VARCHAR(45),
  Stamp TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS tbl_status (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  IDPais INT,
  IDRegistro BIGINT,
  IDComputadora VARCHAR(100),
  Paso INT,
  Tipo INT,
  FechaHora DATETIME,
  Tiempo INT,
  Mensaje VARCHAR(2000),
  Stamp TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY IX_Registro (IDRegistro, Paso, Tipo)
);
CREATE TABLE IF NOT EXISTS tbl_status2 LIKE tbl_status;
CREATE TABLE IF NOT EXISTS tbl_status_maquina (
  IDPais INT,
  IDComputadora VARCHAR(100),
  MP3 INT,
  Procesados INT,
  HD DOUBLE,
  Procesador VARCHAR(100),
  IP VARCHAR(45),
  VersionPrograma VARCHAR(100),
  Stamp TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS tbl_status_pendientes_proceso (
  IDPais INT,
  IDComputadora VARCHAR(100),
  IDRegistros MEDIUMTEXT,
  Stamp TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS tbl_status_procesados LIKE tbl_status_pendientes_proceso;
CREATE TABLE IF NOT EXISTS tbl_versiones (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  IDVersion INT,
  IDPais INT,
  Huellas INT,
  esVigente INT DEFAULT 1,
  Stamp TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY IX_Version (IDVersion)
);
CREATE TABLE IF NOT EXISTS tbl_hash_versiones (
  IDVersion INT,
  `Offset` INT,
  hash VARBINARY(16),
  IDPais INT,
  Vigente INT DEFAULT 1,
  KEY IX_Hash (hash),
  KEY IX_Version (IDVersion)
);
CREATE TABLE IF NOT EXISTS tbl_fingerprints LIKE tbl_hash_versiones;
CREATE TABLE IF NOT EXISTS tbl_programacion (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  IDRegistro BIGINT,
  IDPais INT,
  Huellas INT,
  FechaHora DATETIME,
  IDMedio INT,
  Segundo INT,
  Revision INT NOT NULL DEFAULT 0,
  Stamp TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY IX_Registro (IDRegistro, Segundo),
  KEY IX_Fecha (IDPais, FechaHora)
);
CREATE TABLE IF NOT EXISTS tbl_hash_programacion (
  IDRegistro BIGINT,
  `Offset` INT,
  hash VARBINARY(16),
  IDPais INT,
  FechaHora DATETIME NOT NULL,
  IDMedio INT,
  Segundo INT,
  KEY IX_Registro (IDRegistro, Segundo),
  KEY IX_Hash (hash)
);
CREATE TABLE IF NOT EXISTS tbl_matcher (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  IDPais INT,
  IDRegistro BIGINT,
  FechaHora DATETIME,
  Segundo INT,
  IDMedio INT,
  IDVersion INT,
  Confidence INT,
  `Offset` DOUBLE,
  Posicion DOUBLE,
  Stamp TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS tbl_distribuidor (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  IDRegistro BIGINT,
  URL VARCHAR(500),
  Server VARCHAR(100),
  Status INT,
  IDPais INT,
  Fecha DATETIME
);
CREATE TABLE IF NOT EXISTS tbl_versiones_presentes (
  IDComputadora VARCHAR(100),
  Fecha DATE,
  IDPais INT,
  ListaVersiones MEDIUMTEXT
);
CREATE TABLE IF NOT EXISTS tbl_versiones_revisadas (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  IDRegistro BIGINT,
  FechaHora DATETIME,
  IDPais INT,
  IDMedio INT,
  VersionesRevisadas MEDIUMTEXT,
  NumeroVersionesRevisadas INT,
  Tiempo DOUBLE,
  IDComputadora VARCHAR(100),
  KEY IX_Registro (IDRegistro)
);
