-- The other databases that the code names. Setup runs sql_create_dbradio.sql on db_sarv_radio,
-- db_quasario_radio and db_sarv_tv, then this file.
CREATE DATABASE IF NOT EXISTS db_sarv_radio;
CREATE DATABASE IF NOT EXISTS db_quasario_radio;
CREATE DATABASE IF NOT EXISTS db_sarv_tv;
CREATE DATABASE IF NOT EXISTS dbphash;
CREATE DATABASE IF NOT EXISTS db_noticias17;
CREATE TABLE IF NOT EXISTS dbphash.tbl_computadoras_mono (
  IDComputadora VARCHAR(100) NOT NULL PRIMARY KEY,
  IP_Local VARCHAR(45),
  TipoServer INT,
  NombreVersion VARCHAR(100),
  ListaMedios VARCHAR(500),
  IDPais INT,
  json MEDIUMTEXT,
  Stamp TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS dbphash.tbl_logcreacionversiones (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  IDVersion INT,
  IDPais INT,
  TipoMedio INT,
  isRevisadoSARV INT NULL,
  Stamp TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS dbphash.tbl_monitoreo3 (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  IDRegistro BIGINT,
  IDVersion INT,
  Duracion DOUBLE,
  FechaHora DATETIME,
  IDCanal INT,
  IDPais INT,
  Cuadrante INT,
  Similitud DOUBLE,
  Red INT,
  Green INT,
  Blue INT,
  Identificador VARCHAR(100),
  AnalisisSegundos VARCHAR(45),
  Similitud2 DOUBLE
);
CREATE TABLE IF NOT EXISTS dbphash.tbl_comskip (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  IDRegistro BIGINT,
  Inicio DOUBLE,
  Duracion DOUBLE,
  KEY IX_Registro (IDRegistro)
);
CREATE TABLE IF NOT EXISTS db_noticias17.tbl_data (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  IDPais INT,
  IDMedio INT,
  TipoMedio INT,
  FechaHora DATETIME,
  Transcript MEDIUMTEXT,
  json MEDIUMTEXT,
  IDRegistro BIGINT,
  Duracion DOUBLE
);
CREATE TABLE IF NOT EXISTS db_noticias17.tbl_logs (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  IDRegistro BIGINT,
  Paso INT,
  Comentario VARCHAR(2000),
  IDPais INT,
  Tiempo DOUBLE,
  URL VARCHAR(500),
  Stamp TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP
);
