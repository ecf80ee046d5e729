# Stand-in for the update file's host, loaded by stubs/servers/servers.py. It serves
# /version.txt as "<version>|<download url>" and the download it names. The version is the one
# in <spool>/update_version.txt (a run writes it, e.g. "V1.2" or "V1.1"), else $UPDATE_VERSION,
# else V1.2; the download is the file named by $UPDATE_FILE.
import os


def version_txt(req, body):
    p = os.path.join(SPOOL, "update_version.txt")
    v = open(p).read().strip() if os.path.exists(p) else os.environ.get("UPDATE_VERSION", "V1.2")
    url = "http://%s/download/ResSync.exe" % req.headers.get("Host", "127.0.0.1:%d" % HTTP_PORT)
    return 200, "text/plain; charset=utf-8", ("%s|%s\n" % (v, url)).encode()


def download(req, body):
    f = os.environ.get("UPDATE_FILE", "")
    if not f or not os.path.isfile(f):
        return 404, "text/plain", b"no update file"
    return 200, "application/octet-stream", open(f, "rb").read()


ROUTES[("GET", "/version.txt")] = version_txt
ROUTES[("GET", "/download/")] = download
