# Stand-in for the processing machines' FTP service on 127.0.0.1:21 (Debian's pyftpdlib):
# passive mode, the user and password pairs that the code uses, files stored into the absolute
# folder asked. Run with Debian's /usr/bin/python3.
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

USERS = [("ftpuser", "FTP_PASSWORD_PLACEHOLDER"), ("<FTP_USER>", "<FTP_PASSWORD>"),
         ("FTP_USER", "FTP_PASSWORD"), ("quasario", "<ftp-password>")]

authorizer = DummyAuthorizer()
for user, password in USERS:
    authorizer.add_user(user, password, "/", perm="elradfmwMT")
handler = FTPHandler
handler.authorizer = authorizer
handler.passive_ports = range(30000, 30100)
FTPServer(("127.0.0.1", 21), handler).serve_forever()
