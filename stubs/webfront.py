# Stand-in for the central web services and the front of S3, on 127.0.0.1:80 and :443.
# Requests for s3.amazonaws.com are passed to moto_server (127.0.0.1:5000); the others are the
# central services, paths matched without case, answers computed from S3 and the databases:
#   inventarioversiones/get_ListaIDVersionesConHuellasMono, InventarioVersiones/get_PendientesHuellasMono,
#   StatusAllV1/put_ProcesarMonitoreo, DashboardQuasarioMono/CrearComputadora,
#   and the status calls (updatestatus/..., DashboardQuasarioMono/...), written to STATUS_LOG.
# Usage: python webfront.py <certfile> <keyfile>
import http.client, json, os, re, ssl, subprocess, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
import boto3

STATE = "/var/lib/sarv-stubs"
STATUS_LOG = os.path.join(STATE, "status.log")
S3 = boto3.client("s3", endpoint_url="http://127.0.0.1:5000", region_name="us-east-1",
                  aws_access_key_id="stand-in", aws_secret_access_key="stand-in")
lock = threading.Lock()


def keys(bucket, prefix):
    for page in S3.get_paginator("list_objects_v2").paginate(Bucket=bucket, Prefix=prefix):
        for o in page.get("Contents", []):
            yield o


def sql_text(value):
    return "'" + str(value).replace("\\", "\\\\").replace("'", "\\'") + "'"


def central_sql(statement):
    subprocess.run(["mariadb", "--socket=/run/sarv-mysql/central.sock", "-uroot", "-e", statement], check=True)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def answer(self, code, body, ctype="text/plain"):
        data = body.encode() if isinstance(body, str) else body
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def proxy_s3(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else None
        conn = http.client.HTTPConnection("127.0.0.1", 5000, timeout=120)
        headers = {k: v for k, v in self.headers.items() if k.lower() not in ("connection",)}
        conn.request(self.command, self.path, body=body, headers=headers)
        resp = conn.getresponse()
        data = resp.read()
        self.send_response(resp.status)
        for k, v in resp.getheaders():
            if k.lower() not in ("content-length", "connection", "transfer-encoding", "server", "date"):
                self.send_header(k, v)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def service(self):
        url = urlsplit(self.path)
        path = url.path.lower().rstrip("/")
        args = {k.lower(): v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        if path.endswith("/inventarioversiones/get_listaidversionesconhuellasmono"):
            pais = args.get("idpais", "")
            ids = [re.match(r"(\d+)_all8\.txt$", o["Key"].rsplit("/", 1)[-1]) for o in keys("quasario", "huellas_versiones_mono8/%s/" % pais)]
            return self.answer(200, ",".join(m.group(1) for m in ids if m))
        if path.endswith("/inventarioversiones/get_pendienteshuellasmono"):
            pais = args.get("idpais", "")
            hechas = {o["Key"].rsplit("/", 1)[-1].split("_")[0] for o in keys("quasario", "huellas_versiones_mono8/%s/" % pais)}
            lista = []
            for o in keys("lanrabex.net", "mpgs/%s/" % pais):
                m = re.match(r"(\d+)\.mpg$", o["Key"].rsplit("/", 1)[-1])
                if m and m.group(1) not in hechas:
                    lista.append({"IDVersion": int(m.group(1)), "Url": "http://s3.amazonaws.com/lanrabex.net/" + o["Key"],
                                  "Key": o["Key"], "Tamano": o["Size"]})
            return self.answer(200, json.dumps(lista), "application/json")
        if path.endswith("/dashboardquasariomono/crearcomputadora"):
            central_sql("REPLACE INTO dbphash.tbl_computadoras_mono (IDComputadora, IP_Local, TipoServer, NombreVersion, ListaMedios, IDPais, json) VALUES (%s)"
                        % ",".join(sql_text(args.get(k, "")) for k in ("idcomputadora", "iplocal", "tiposerver", "nombreversion", "listamedios", "idpais", "json")))
            self.record(url)
            return self.answer(200, "OK " + args.get("idcomputadora", ""))
        if path.endswith("/statusallv1/put_procesarmonitoreo") or "/updatestatus/" in path + "/" or path.startswith("/dashboardquasariomono/"):
            self.record(url)
            return self.answer(200, "OK " + " ".join(args.get(k, "") for k in ("idregistro", "paso") if k in args).strip())
        self.answer(404, "not found")

    def record(self, url):
        with lock, open(STATUS_LOG, "a") as f:
            f.write(self.headers.get("Host", "").split(":")[0] + url.path + "?" + url.query + "\n")

    def handle_any(self):
        try:
            if self.headers.get("Host", "").split(":")[0].lower() == "s3.amazonaws.com":
                return self.proxy_s3()
            return self.service()
        except Exception as ex:
            self.answer(500, "error: %s" % ex)

    do_GET = do_PUT = do_POST = do_HEAD = do_DELETE = handle_any


def serve(server):
    server.serve_forever()


def main():
    os.makedirs(STATE, exist_ok=True)
    plain = ThreadingHTTPServer(("127.0.0.1", 80), Handler)
    secure = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    secure.socket = context.wrap_socket(secure.socket, server_side=True)
    threading.Thread(target=serve, args=(secure,), daemon=True).start()
    serve(plain)


if __name__ == "__main__":
    main()
