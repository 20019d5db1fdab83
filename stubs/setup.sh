#!/bin/bash
# Makes this machine stand in for every outside server and tool that the program uses
# (see README, "Stand-ins"). Run as root; safe to run again; returns when everything answers.
set -e
HERE="$(cd "$(dirname "$0")" && pwd)"
ROOT="$(dirname "$HERE")"
STATE=/var/lib/sarv-stubs
DEPLOY=/home/sarv/server-sarv-deploy
mkdir -p "$STATE" /run/sarv-mysql

# Debian packages
NEED=""
for p in mariadb-server mariadb-client ffmpeg comskip openssl python3-pyftpdlib ca-certificates; do
  dpkg -s "$p" >/dev/null 2>&1 || NEED="$NEED $p"
done
if [ -n "$NEED" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $NEED >/dev/null
fi
PY=python3
$PY -c "import boto3" 2>/dev/null || PY=python
# moto_server, boto3 and the aws CLI, from pip where they are missing
if ! command -v moto_server >/dev/null || ! command -v aws >/dev/null || ! $PY -c "import boto3, moto" 2>/dev/null; then
  $PY -m pip install -q "moto[server]" boto3 awscli
  if command -v pyenv >/dev/null; then pyenv rehash; fi
fi

# Names the code uses, pointed at this machine
for h in s3.amazonaws.com server.example health.example health.status.example health.dashboard.example; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
for h in db.example dbmysql3.example dbmysql4.example dbmysql4.radiodata.example dbversiones.example; do
  grep -qE "^127\.0\.0\.2[[:space:]]+$h\$" /etc/hosts || echo "127.0.0.2 $h" >> /etc/hosts
done
mkdir -p ~/.aws
printf '[default]\nregion = us-east-1\nendpoint_url = http://127.0.0.1:5000\n' > ~/.aws/config

answers() { (exec 3<>"/dev/tcp/$1/$2") 2>/dev/null; }
wait_for() {
  for i in $(seq 1 120); do answers "$1" "$2" && return 0; sleep 0.5; done
  echo "setup: nothing answers on $1:$2" >&2; return 1
}

# MariaDB: the machine's own on 127.0.0.1 and the central one on 127.0.0.2, both on port 3306,
# each on its own socket behind mysql_proxy.py
for name in local central; do
  if [ "$name" = local ]; then addr=127.0.0.1; else addr=127.0.0.2; fi
  data=/var/lib/sarv-mysql/$name
  sock=/run/sarv-mysql/$name.sock
  chown mysql:mysql /run/sarv-mysql
  if [ ! -d "$data/mysql" ]; then
    mkdir -p "$data"; chown mysql:mysql "$data"
    mariadb-install-db --no-defaults --user=mysql --datadir="$data" >/dev/null
  fi
  if ! mariadb --socket="$sock" -uroot -e "SELECT 1" >/dev/null 2>&1; then
    setsid nohup mariadbd --no-defaults --user=mysql --datadir="$data" --socket="$sock" --skip-networking \
      --pid-file=/run/sarv-mysql/$name.pid --log-error="$STATE/mysql-$name.log" >/dev/null 2>&1 < /dev/null &
  fi
  for i in $(seq 1 120); do mariadb --socket="$sock" -uroot -e "SELECT 1" >/dev/null 2>&1 && break; sleep 0.5; done
  if ! answers $addr 3306; then
    setsid nohup $PY "$HERE/mysql_proxy.py" $addr "$sock" > "$STATE/proxy-$name.log" 2>&1 < /dev/null &
  fi
  wait_for $addr 3306
  mariadb --socket="$sock" -uroot < "$HERE/accounts.sql"
  mariadb --socket="$sock" -uroot < "$ROOT/scripts_instalacion/sql_create_otras.sql"
  for db in db_sarv_radio db_quasario_radio db_sarv_tv; do
    mariadb --socket="$sock" -uroot "$db" < "$ROOT/scripts_instalacion/sql_create_dbradio.sql"
  done
done

# S3: moto_server on 127.0.0.1:5000, buckets and seeds
if ! answers 127.0.0.1 5000; then
  setsid nohup moto_server -H 127.0.0.1 -p 5000 > "$STATE/moto.log" 2>&1 < /dev/null &
fi
wait_for 127.0.0.1 5000
$PY - "$HERE" <<'PYEOF'
import sys, boto3
s3 = boto3.client("s3", endpoint_url="http://127.0.0.1:5000", region_name="us-east-1",
                  aws_access_key_id="stand-in", aws_secret_access_key="stand-in")
for b in ("sarv", "quasario", "media.example", "lanrabex.net"):
    s3.create_bucket(Bucket=b)
s3.put_object(Bucket="sarv", Key="param_llaves.txt", ACL="public-read",
              Body=b"stand-in-access-key\nstand-in-secret-key\n127.0.0.2\nsa\n<password>\n")
with open(sys.argv[1] + "/upload_ovh.py", "rb") as f:
    s3.put_object(Bucket="sarv", Key="upload_ovh.py", ACL="public-read", Body=f.read())
PYEOF

# Web front on 80 and 443, with a trusted certificate for s3.amazonaws.com
if [ ! -f "$STATE/s3.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=s3.amazonaws.com" \
    -addext "subjectAltName=DNS:s3.amazonaws.com" -keyout "$STATE/s3.key" -out "$STATE/s3.crt" 2>/dev/null
fi
if ! cmp -s "$STATE/s3.crt" /usr/local/share/ca-certificates/sarv-stub-s3.crt; then
  cp "$STATE/s3.crt" /usr/local/share/ca-certificates/sarv-stub-s3.crt
  update-ca-certificates >/dev/null 2>&1
fi
if ! answers 127.0.0.1 80; then
  setsid nohup $PY "$HERE/webfront.py" "$STATE/s3.crt" "$STATE/s3.key" > "$STATE/webfront.log" 2>&1 < /dev/null &
fi
wait_for 127.0.0.1 80
wait_for 127.0.0.1 443

# FTP on 127.0.0.1:21
if ! answers 127.0.0.1 21; then
  setsid nohup /usr/bin/python3 "$HERE/ftp_server.py" > "$STATE/ftp.log" 2>&1 < /dev/null &
fi
wait_for 127.0.0.1 21

# Tools and files where the code looks for them
mkdir -p /home/sarv/sarv-radio "$DEPLOY/java" /home/sarv/Documents /home/quasario/Documents "$STATE/ovh"
cp "$HERE/sarv_finger.py" /home/sarv/sarv-radio/sarv-finger.py
cp "$HERE/sarv_finger.py" /home/sarv/sarv-radio/sarv-finger2.py
cp "$HERE/speech_ibm.py" "$DEPLOY/speech-ibm.py"
cp "$HERE/clsGrabacion.py" "$HERE/paso_100_TARJETA_CANAL_G.py" "$DEPLOY/"
rm -rf "$DEPLOY/scripts_instalacion" && cp -r "$ROOT/scripts_instalacion" "$DEPLOY/"
cp "$ROOT/scripts_instalacion/param_servers_proceso.txt" /home/quasario/param_servers_proceso.txt
BUILD="$(mktemp -d)"
javac -d "$BUILD" "$HERE/matcher/Matcher.java"
printf 'Main-Class: Matcher\n' > "$BUILD/manifest.txt"
(cd "$BUILD" && jar cfm "$DEPLOY/java/Matcher.jar" manifest.txt *.class)
rm -rf "$BUILD"
# The recorder's database, where paso_3101 looks when the folder /home/sarv/NPPRV is typed
$PY -c "import sqlite3,sys; c=sqlite3.connect(sys.argv[1]); c.executescript(open(sys.argv[2]).read()); c.commit()" \
  '/home/sarv/NPPRV\npvr.db3' "$HERE/npvr.sql"
echo "setup: stand-ins ready"
