-- Stand-in accounts: every user and password pair that the code uses, on both MariaDB instances.
DELETE FROM mysql.global_priv WHERE User='';
FLUSH PRIVILEGES;
CREATE OR REPLACE USER 'sa'@'%' IDENTIFIED VIA mysql_native_password USING PASSWORD('<password>') OR mysql_native_password USING PASSWORD('<CLOUD_DB_PASSWORD>') OR mysql_native_password USING PASSWORD('CLOUD_DB_PASSWORD') OR mysql_native_password USING PASSWORD('YOUR_CLOUD_DB_PASSWORD');
CREATE OR REPLACE USER 'sa'@'localhost' IDENTIFIED VIA mysql_native_password USING PASSWORD('<password>') OR mysql_native_password USING PASSWORD('<CLOUD_DB_PASSWORD>') OR mysql_native_password USING PASSWORD('CLOUD_DB_PASSWORD') OR mysql_native_password USING PASSWORD('YOUR_CLOUD_DB_PASSWORD');
CREATE OR REPLACE USER 'sarv'@'%' IDENTIFIED VIA mysql_native_password USING PASSWORD('<password>') OR mysql_native_password USING PASSWORD('<DB_PASSWORD>');
CREATE OR REPLACE USER 'sarv'@'localhost' IDENTIFIED VIA mysql_native_password USING PASSWORD('<password>') OR mysql_native_password USING PASSWORD('<DB_PASSWORD>');
CREATE OR REPLACE USER 'quasario'@'%' IDENTIFIED VIA mysql_native_password USING PASSWORD('DB_PASSWORD') OR mysql_native_password USING PASSWORD('YOUR_LOCAL_DB_PASSWORD');
CREATE OR REPLACE USER 'quasario'@'localhost' IDENTIFIED VIA mysql_native_password USING PASSWORD('DB_PASSWORD') OR mysql_native_password USING PASSWORD('YOUR_LOCAL_DB_PASSWORD');
CREATE OR REPLACE USER '<DB_USER>'@'%' IDENTIFIED BY '<DB_PASSWORD>';
CREATE OR REPLACE USER '<DB_USER>'@'localhost' IDENTIFIED BY '<DB_PASSWORD>';
CREATE OR REPLACE USER 'root'@'%' IDENTIFIED BY '<DB_PASSWORD>';
ALTER USER 'root'@'localhost' IDENTIFIED VIA unix_socket OR mysql_native_password USING PASSWORD('<DB_PASSWORD>');
GRANT ALL PRIVILEGES ON *.* TO 'sa'@'%', 'sa'@'localhost', 'sarv'@'%', 'sarv'@'localhost', 'quasario'@'%', 'quasario'@'localhost', '<DB_USER>'@'%', '<DB_USER>'@'localhost';
GRANT ALL PRIVILEGES ON *.* TO 'root'@'%' WITH GRANT OPTION;
FLUSH PRIVILEGES;
