"""End to end: mono stereo.exe against the stand-ins, every setting at 127.0.0.1."""
import importlib.util, os, shutil, socket, subprocess, sys, threading, time, zipfile
from http.server import ThreadingHTTPServer
from urllib.parse import urlsplit

import pymysql
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
OUT = os.path.join(ROOT, "bin", "Release", "net48")
DB_PASSWORD = os.environ.get("PELNEVAN_DB_PASSWORD", "pelnevan")


def free_port():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


def dsp(home, wavs=("left.wav", "right.wav")):
    folder = os.path.join(home, "Pelnevan", "GLMv2", "DSP")
    os.makedirs(folder)
    for i, name in enumerate(wavs):
        with open(os.path.join(folder, name), "wb") as f:
            f.write(os.urandom(1000 * (i + 3)))
    with open(os.path.join(folder, "stereo.txt"), "w") as f:
        f.write("stereo setup\n")
    return folder


def run(home, *args, prefix=(), out=OUT, http=1, ftp=1, db_user="root", db_password=DB_PASSWORD):
    env = dict(os.environ, HOME=str(home), MONO_IOMAP="all", PELNEVAN_URL="http://127.0.0.1:%d/" % http,
               PELNEVAN_FTP_URL="ftp://127.0.0.1:%d/" % ftp, PELNEVAN_DB_HOST="127.0.0.1",
               PELNEVAN_DB_USER=db_user, PELNEVAN_DB_PASSWORD=db_password)
    return subprocess.run([*prefix, "mono", os.path.join(out, "stereo.exe"), *args], env=env,
                          capture_output=True, text=True, timeout=60)


def error_txt(home):
    with open(os.path.join(home, "Pelnevan", "GLMv2", "DSP", "error.txt")) as f:
        return f.read()


def test_missing_parameter(tmp_path):
    dsp(tmp_path)
    r = run(tmp_path, "48000")
    assert r.returncode == 1
    assert "ERROR(client): Parameter is missing in stereo.exe!" in r.stdout
    assert error_txt(tmp_path) == "ERROR(client): Parameter is missing in stereo.exe!\n"


def test_no_network(tmp_path):
    dsp(tmp_path)
    r = run(tmp_path, "48000", "2", prefix=("unshare", "-n"))
    assert r.returncode == 1
    assert error_txt(tmp_path) == "ERROR(client): Internet connecton is missing!\n"


def test_mysql_data_missing(tmp_path):
    out = shutil.copytree(OUT, tmp_path / "out", ignore=shutil.ignore_patterns("MySql.Data.dll"))
    dsp(tmp_path)
    r = run(tmp_path, "48000", "2", out=out)
    assert r.returncode == 1
    assert error_txt(tmp_path) == "ERROR(client): Mysql.data.dll is missing in client's machine!\n"


def test_network_lost_while_waiting(tmp_path):
    dsp(tmp_path)
    # A server that accepts and never answers keeps the program at its first page while the network goes.
    script = """
ip link set lo up
ip link add v0 type veth peer name v1
ip addr add 169.254.10.1/16 dev v0
ip link set v0 up && ip link set v1 up
%s -c 'import socket, time; s = socket.socket(); s.bind(("127.0.0.1", 9099)); s.listen(); time.sleep(30)' & server=$!
sleep 0.5
"$@" & program=$!
sleep 2
ip link set v0 down && ip link set v1 down
date +%%s.%%N
wait $program; code=$?
date +%%s.%%N
kill $server
exit $code
""" % sys.executable
    r = run(tmp_path, "48000", "2", prefix=("unshare", "-n", "bash", "-c", script, "bash"), http=9099)
    assert r.returncode == 1
    assert error_txt(tmp_path) == "ERROR(client): Internet connecton is missing!\n"
    lines = r.stdout.splitlines()
    assert float(lines[-1]) - float(lines[0]) < 6


@pytest.fixture(scope="module")
def cloud(tmp_path_factory):
    uploads = tmp_path_factory.mktemp("uploads")
    http, ftp = free_port(), free_port()
    env = dict(os.environ, PELNEVAN_DB_HOST="127.0.0.1", PELNEVAN_DB_PASSWORD=DB_PASSWORD)
    server = subprocess.Popen([sys.executable, os.path.join(ROOT, "stubs", "cloud.py"), str(uploads), str(http), str(ftp)],
                              env=env, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    for _ in range(100):
        try:
            socket.create_connection(("127.0.0.1", http)).close()
            socket.create_connection(("127.0.0.1", ftp)).close()
            break
        except OSError:
            time.sleep(0.1)
    yield uploads, http, ftp
    server.kill()


@pytest.fixture(scope="module")
def calibration(cloud, tmp_path_factory):
    uploads, http, ftp = cloud
    home = tmp_path_factory.mktemp("home")
    folder = dsp(home)
    for name, text in (("notes.doc", "not a measurement"), ("old.gra", "stale result")):
        with open(os.path.join(folder, name), "w") as f:
            f.write(text)
    db = pymysql.connect(host="127.0.0.1", user="root", password=DB_PASSWORD)
    with db.cursor() as cur:  # the client registers through an account that may only call SP_Insert
        cur.execute("CREATE OR REPLACE USER stereo@localhost IDENTIFIED BY 'client'")
        cur.execute("GRANT EXECUTE ON PROCEDURE PelnevanCloud.SP_Insert TO stereo@localhost")
    db.close()
    before = set(uploads.glob("*/*"))
    r = run(home, "48000", "2", http=http, ftp=ftp, db_user="stereo", db_password="client")
    assert r.returncode == 0, r.stdout + r.stderr
    [upload] = set(uploads.glob("*/*")) - before
    return folder, upload, upload.parent.name[len("user-"):], upload.name


def test_upload_holds_measurements(calibration):
    folder, upload, mac, session = calibration
    assert os.listdir(upload) == ["ToUpload(stereo).zip"]
    with zipfile.ZipFile(upload / "ToUpload(stereo).zip") as z:
        assert sorted(z.namelist()) == ["GLM_UserFolder(stereo)/left.wav", "GLM_UserFolder(stereo)/right.wav",
                                        "GLM_UserFolder(stereo)/stereo.txt"]
        assert z.read("GLM_UserFolder(stereo)/right.wav") == open(os.path.join(folder, "right.wav"), "rb").read()


def test_client_registered(calibration):
    folder, upload, mac, session = calibration
    db = pymysql.connect(host="127.0.0.1", user="root", password=DB_PASSWORD, database="PelnevanCloud")
    with db.cursor() as cur:
        cur.execute("SELECT SessionId FROM Clients WHERE MacAddress = %s", (mac,))
        assert cur.fetchall() == ((session,),)
    db.close()


def test_autocal_status(calibration):
    folder, upload, mac, session = calibration
    with open(os.path.join(folder, "autocal.txt")) as f:
        status = f.read()
    assert session in status and "ToUpload(stereo).zip" in status


def test_calibration_unpacked(calibration):
    folder, upload, mac, session = calibration
    files = os.listdir(folder)
    assert "old.gra" not in files and "ToDownload.zip" in files and "error.txt" not in files
    with open(os.path.join(folder, "right.gra")) as f:
        assert f.read() == "measurement right.wav, 4000 bytes\n"
    with open(os.path.join(folder, "stereo.grs")) as f:
        assert f.read() == "parameter1 48000\nparameter2 2\nstereo setup\n"


def test_database_refuses_password(cloud, tmp_path):
    uploads, http, ftp = cloud
    dsp(tmp_path)
    r = run(tmp_path, "48000", "2", http=http, ftp=ftp, db_password="wrong")
    assert r.returncode == 1
    assert error_txt(tmp_path) == "ERROR(client): Failed to insert/update database!\n"


def test_ftp_closed(cloud, tmp_path):
    uploads, http, ftp = cloud
    dsp(tmp_path)
    r = run(tmp_path, "48000", "2", http=http, ftp=free_port())
    assert r.returncode == 1
    assert error_txt(tmp_path) == "ERROR(client): Upload faild!\n"


def test_server_error_without_measurements(cloud, tmp_path):
    uploads, http, ftp = cloud
    dsp(tmp_path, wavs=())
    r = run(tmp_path, "48000", "2", http=http, ftp=ftp)
    assert r.returncode == 1
    assert error_txt(tmp_path).startswith("ERROR(server):")


@pytest.mark.parametrize("page, message", [
    ("sessionid.php", "ERROR(client): Failed to get a session from Pelnevan Cloud!"),
    ("makedir.php", "ERROR(client): Server failed to create unique folder for client!"),
    ("stereo.php", "ERROR(client): Download failed!")])
def test_cloud_page_fails(cloud, tmp_path, monkeypatch, page, message):
    uploads, http, ftp = cloud
    monkeypatch.setattr(sys, "argv", ["cloud.py", str(uploads)])
    monkeypatch.setenv("PELNEVAN_DB_HOST", "127.0.0.1")
    monkeypatch.setenv("PELNEVAN_DB_PASSWORD", DB_PASSWORD)
    spec = importlib.util.spec_from_file_location("cloud", os.path.join(ROOT, "stubs", "cloud.py"))
    stub = importlib.util.module_from_spec(spec)
    spec.loader.exec_module(stub)

    class Failing(stub.Pages):  # the cloud's pages, where one answers 503
        def answer(self):
            if urlsplit(self.path).path.endswith(page):
                return self.send_error(503)
            stub.Pages.answer(self)
        do_GET = do_POST = answer

    server = ThreadingHTTPServer(("127.0.0.1", 0), Failing)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    dsp(tmp_path)
    r = run(tmp_path, "48000", "2", http=server.server_address[1], ftp=ftp)
    server.shutdown()
    assert r.returncode == 1
    assert error_txt(tmp_path) == message + "\n"
