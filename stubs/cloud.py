"""Stand-in for the Pelnevan Cloud server, for running and testing stereo.exe on this machine.

It serves the HTTP pages that stereo.exe calls (stereo/sessionid.php, makedir.php, autocal.php,
stereo.php) and the FTP upload area, on 127.0.0.1 only. The calibration itself is not rebuilt:
stereo.php answers with a zip of plain text files computed from the session's upload.

    /usr/bin/python3 stubs/cloud.py UPLOAD_FOLDER HTTP_PORT FTP_PORT

The database is reached through PELNEVAN_DB_HOST and PELNEVAN_DB_PASSWORD, like the client.
"""
import glob, io, os, secrets, sys, threading, zipfile
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

import pymysql
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

UPLOAD = os.path.abspath(sys.argv[1])


def mac_of(session):
    db = pymysql.connect(host=os.environ.get("PELNEVAN_DB_HOST", "127.0.0.1"), port=3306, user="root",
                         password=os.environ.get("PELNEVAN_DB_PASSWORD", ""), database="PelnevanCloud")
    try:
        with db.cursor() as cur:
            cur.execute("SELECT MacAddress FROM Clients WHERE SessionId = %s", (session,))
            row = cur.fetchone()
            return row and row[0]
    finally:
        db.close()


def folder_of(session):
    """The session's upload folder, UPLOAD/user-MAC/SESSION, or None when the session has no row."""
    mac = session and mac_of(session)
    return mac and os.path.join(UPLOAD, "user-" + mac, session)


def uploads(session):
    """The files uploaded for a session, or None while its folder does not exist."""
    folder = folder_of(session)
    if not folder or not os.path.isdir(folder):
        return None
    return sorted(glob.glob(os.path.join(folder, "*.zip")))


def autocal(session):
    files = uploads(session)
    if not files:
        return "session %s: waiting for its upload\n" % session
    return "".join("session %s: uploaded %s, %d bytes\n" % (session, os.path.basename(f), os.path.getsize(f))
                   for f in files)


def calibrate(session, param1, param2):
    files = uploads(session)
    if not files:
        return b"ERROR(server): no upload for this session!"
    out = io.BytesIO()
    with zipfile.ZipFile(files[-1]) as upload, zipfile.ZipFile(out, "w") as result:
        waves = [i for i in upload.infolist() if i.filename.lower().endswith(".wav")]
        if not waves:
            return b"ERROR(server): the upload holds no measurement (.wav)!"
        for w in waves:
            name = os.path.splitext(os.path.basename(w.filename))[0]
            result.writestr(name + ".gra", "measurement %s, %d bytes\n" % (os.path.basename(w.filename), w.file_size))
        texts = [i for i in upload.infolist() if os.path.basename(i.filename) == "stereo.txt"]
        stereo = upload.read(texts[0]).decode("utf-8", "replace") if texts else ""
        result.writestr("stereo.grs", "parameter1 %s\nparameter2 %s\n%s" % (param1, param2, stereo))
    return out.getvalue()


class Pages(BaseHTTPRequestHandler):
    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        url = urlsplit(self.path)
        page = url.path.strip("/")
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        cookie = SimpleCookie(self.headers.get("Cookie", ""))
        session = cookie["session"].value if "session" in cookie else None
        headers = []
        if page == "stereo/sessionid.php":
            session = secrets.token_hex(16)
            body = session.encode()
            headers.append(("Set-Cookie", "session=%s; Path=/" % session))
        elif page == "stereo/makedir.php":
            folder = folder_of(session)
            if folder:
                os.makedirs(folder, exist_ok=True)
            body = b"1" if folder else b"0"
        elif page == "stereo/autocal.php":
            body = autocal(query.get("c_session", "")).encode()
        elif page == "stereo/stereo.php":
            body = calibrate(session, query.get("c_parameter1", ""), query.get("c_parameter2", ""))
        else:
            self.send_error(404)
            return
        self.send_response(200)
        for header in headers:
            self.send_header(*header)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = answer  # WebClientWithCookies posts, the autocal.txt download gets


def main():
    http_port, ftp_port = int(sys.argv[2]), int(sys.argv[3])
    os.makedirs(UPLOAD, exist_ok=True)
    authorizer = DummyAuthorizer()
    authorizer.add_user("ftpusers", "", UPLOAD, perm="elradfmw")
    FTPHandler.authorizer = authorizer
    ftp = FTPServer(("127.0.0.1", ftp_port), FTPHandler)
    threading.Thread(target=ftp.serve_forever, daemon=True).start()
    ThreadingHTTPServer(("127.0.0.1", http_port), Pages).serve_forever()


if __name__ == "__main__":
    main()
