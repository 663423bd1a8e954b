#!/usr/bin/env python3
"""Stand-in for the Ministry of Finance (MF) servers that cannot be reached here.

It is an HTTP proxy on 127.0.0.1: programs run with http_proxy=http://127.0.0.1:PORT, it answers
CONNECT itself and speaks TLS with a self-signed certificate made at start (openssl), and it does
the work of these hosts for real, keeping its state in memory:
  test-e-dokumenty.mf.gov.pl, e-dokumenty.mf.gov.pl  the JPK gateway (api/Storage/...)
  *.blob.core.windows.net                              the blob storage the gateway hands out
  esb-te.mf.gov.pl, esb2.mf.gov.pl                     the ESB status service (jpkmicro/Status)
  mikro-jpk.mf.gov.pl                                  the mikro JPK status page
  belrizo.mf.gov.pl                                    the VAT status check page (register: vat_register.txt)
Usage: mf_server.py [--port 8765] [--register FILE] [--log FILE]
"""
import argparse, base64, datetime, hashlib, html, json, os, re, socketserver, ssl, subprocess
import sys, tempfile, threading, urllib.parse, uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MF = "{http://e-dokumenty.mf.gov.pl}"
DS = "{http://www.w3.org/2000/09/xmldsig#}"
XADES = "{http://uri.etsi.org/01903/v1.3.2#}"
BLOB_HOST = "taxdocumentstorage.blob.core.windows.net"
STATUS = {
    100: "Rozpoczęto sesję przesyłania plików.",
    200: "Przetwarzanie dokumentu zakończone poprawnie, pobierz UPO.",
    300: "Nieprawidłowy numer referencyjny.",
}
lock = threading.Lock()
sessions = {}   # reference number -> session
by_key = {}     # EncryptionKey -> reference number
blobs = {}      # blob name -> (reference number, part)
register = {}   # NIP -> True (active) / False (not active)


def now():
    return datetime.datetime.now(datetime.timezone.utc).isoformat(timespec="seconds")


def text(element, path):
    found = element.find(path)
    return found.text.strip() if found is not None and found.text else ""


def init_upload(body):
    """Returns (status, answer) for an InitUploadSigned body."""
    try:
        root = ET.fromstring(body)
    except ET.ParseError as e:
        return 400, {"Code": 100, "Message": "Nieprawidłowy dokument XML: %s" % e}
    init = root if root.tag == MF + "InitUpload" else root.find(".//%sObject/%sInitUpload" % (DS, MF))
    if init is None:
        return 400, {"Code": 110, "Message": "Brak komunikatu InitUpload."}
    signed = root.tag == DS + "Signature" and root.find(".//%sSignedSignatureProperties" % XADES) is not None
    if not signed and init.find(MF + "AuthData") is None:
        return 400, {"Code": 120, "Message": "Brak podpisu lub danych autoryzujących."}
    key = text(init, MF + "EncryptionKey")
    document = init.find("%sDocumentList/%sDocument" % (MF, MF))
    if document is None or not key:
        return 400, {"Code": 130, "Message": "Niekompletny komunikat InitUpload."}
    with lock:
        if key in by_key:
            return 400, {"Code": 170, "Message": "Dokument został już przesłany, numer referencyjny %s" % by_key[key]}
        ref = uuid.uuid4().hex
        parts = []
        for signature in document.iter(MF + "FileSignature"):
            parts.append({
                "OrdinalNumber": text(signature, MF + "OrdinalNumber"),
                "FileName": text(signature, MF + "FileName"),
                "ContentLength": int(text(signature, MF + "ContentLength") or -1),
                "Md5": text(signature, MF + "HashValue"),
                "BlobName": uuid.uuid4().hex,
                "Received": False,
            })
        sessions[ref] = {
            "Code": 100, "Timestamp": now(), "Upo": "", "Parts": parts,
            "DocumentType": text(init, MF + "DocumentType"), "FormCode": text(document, MF + "FormCode"),
            "FileName": text(document, MF + "FileName"), "ContentLength": text(document, MF + "ContentLength"),
            "HashValue": text(document, MF + "HashValue"),
        }
        by_key[key] = ref
        for part in parts:
            blobs[part["BlobName"]] = (ref, part)
    files = [{
        "BlobName": part["BlobName"],
        "FileName": part["FileName"],
        "Url": "https://%s/%s/%s?sig=%s" % (BLOB_HOST, ref, part["BlobName"], uuid.uuid4().hex),
        "Method": "PUT",
        "HeaderList": [{"Key": "Content-MD5", "Value": part["Md5"]}, {"Key": "x-ms-blob-type", "Value": "BlockBlob"}],
    } for part in parts]
    return 200, {"ReferenceNumber": ref, "TimeoutInSec": 900, "RequestToUploadFileList": files}


def put_blob(path, headers, body):
    name = path.split("?")[0].rstrip("/").split("/")[-1]
    with lock:
        if name not in blobs:
            return 404, {"Code": 404, "Message": "Nieznany blob."}
        ref, part = blobs[name]
        if headers.get("Content-MD5") != base64.b64encode(hashlib.md5(body).digest()).decode():
            return 400, {"Code": 400, "Message": "Content-MD5 nie odpowiada treści."}
        if len(body) != part["ContentLength"]:
            return 400, {"Code": 400, "Message": "Długość nie odpowiada zadeklarowanej."}
        part["Received"] = True
    return 201, None


def finish_upload(body):
    try:
        message = json.loads(re.sub(r",\s*([}\]])", r"\1", body.decode("utf-8")))
        ref = message["ReferenceNumber"]
        names = message["AzureBlobNameList"]
    except (ValueError, KeyError, TypeError):
        return 400, {"Code": 400, "Message": "Nieprawidłowy komunikat FinishUpload."}
    with lock:
        session = sessions.get(ref)
        if session is None:
            return 400, {"Code": 300, "Message": STATUS[300]}
        missing = [p["FileName"] for p in session["Parts"] if not p["Received"] or p["BlobName"] not in names]
        if missing:
            return 400, {"Code": 410, "Message": "Nie przesłano wszystkich części: %s" % ", ".join(missing)}
        session["Code"] = 200
        session["Timestamp"] = now()
        session["Upo"] = upo(ref, session)
    return 200, {"ReferenceNumber": ref}


def upo(ref, session):
    root = ET.Element("Potwierdzenie", xmlns="http://e-dokumenty.mf.gov.pl/UPO")
    for name, value in (("NazwaPodmiotuPrzyjmujacego", "Ministerstwo Finansów"), ("NumerReferencyjny", ref),
                        ("SkrotDokumentu", session["HashValue"]), ("NazwaPliku", session["FileName"]),
                        ("KodFormularza", session["FormCode"]), ("DataWplyniecia", session["Timestamp"])):
        ET.SubElement(root, name).text = value
    return ET.tostring(root, encoding="unicode")


def status(ref):
    with lock:
        session = sessions.get(ref)
        if session is None:
            return {"Code": 300, "Description": STATUS[300], "Details": "", "Upo": "", "Timestamp": now()}
        return {"Code": session["Code"], "Description": STATUS[session["Code"]], "Details": "",
                "Upo": session["Upo"], "Timestamp": session["Timestamp"]}


def mikro_page(query):
    ref = query.get("refno", [""])[0]
    answer = status(ref)
    if query.get("action", [""])[0] == "GetUpo":
        return answer["Upo"], "application/xml"
    if answer["Code"] == 300:
        body = "<p>Nieprawidłowy numer referencyjny</p>"
    else:
        body = "<p>Twój JPK_VAT ma status: <span>%d</span></p><p>%s</p>" % (answer["Code"], html.escape(answer["Description"]))
    return "<html><body>%s</body></html>" % body, "text/html"


def nip_valid(nip):
    weights = (6, 5, 7, 2, 3, 4, 5, 6, 7)
    if not re.fullmatch(r"\d{10}", nip):
        return False
    return sum(int(d) * w for d, w in zip(nip, weights)) % 11 == int(nip[9])


def belrizo_page(path, form):
    """The start page links to the check page; the check page's form searches the register."""
    if urllib.parse.urlsplit(path).path in ("", "/"):
        return ('<html><body><h1>Portal podatkowy</h1>'
                '<p><a href="/sprawdz">Sprawdź podmiot w VAT</a></p></body></html>')
    nip = re.sub(r"[\s-]", "", form.get("b-7", [""])[0])
    result, disabled = "", ""
    if "b-8" in form:
        disabled = ' disabled="disabled"'
        if not nip_valid(nip):
            result = "Nieprawidłowy numer NIP: %s" % html.escape(nip)
        elif register.get(nip):
            result = "Podmiot o podanym identyfikatorze podatkowym NIP jest zarejestrowany jako podatnik VAT czynny"
        else:
            result = "Podmiot o podanym identyfikatorze podatkowym NIP nie jest zarejestrowany jako podatnik VAT"
    else:
        nip = ""
    return ('<html><body><span>Sprawdzenie statusu podmiotu w VAT</span>'
            '<form action="/sprawdz" method="post">'
            '<input id="b-7" name="b-7" type="text" value="%s"/>'
            '<button id="b-8" name="b-8" type="submit"%s>Szukaj</button>'
            '<button id="b-9" name="b-9" type="submit">Wyczyść</button>'
            '</form><div id="b-3">%s</div></body></html>') % (html.escape(nip, quote=True), disabled, result)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel = None

    def log_message(self, fmt, *args):
        if self.server.log:
            with lock, open(self.server.log, "a") as log:
                log.write("%s %s %s\n" % (now(), self.tunnel or "-", fmt % args))

    def do_CONNECT(self):
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.wfile.flush()
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.tunnel = self.path.split(":")[0]
        self.close_connection = False

    def answer(self, code, body, content_type="application/json; charset=utf-8"):
        if isinstance(body, (dict, list)):
            body = json.dumps(body, ensure_ascii=False)
        data = (body or "").encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self):
        url = urllib.parse.urlsplit(self.path)
        host = (self.tunnel or url.hostname or self.headers.get("Host", "")).split(":")[0]
        path = url.path if url.scheme else self.path.split("?")[0]
        query = urllib.parse.parse_qs(url.query)
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        method = self.command
        if host in ("test-e-dokumenty.mf.gov.pl", "e-dokumenty.mf.gov.pl"):
            path = path.rstrip("/")
            if method == "POST" and path == "/api/Storage/InitUploadSigned":
                return self.answer(*init_upload(body))
            if method == "POST" and path == "/api/Storage/FinishUpload":
                return self.answer(*finish_upload(body))
            if method == "GET" and path.startswith("/api/Storage/Status/"):
                return self.answer(200, status(path.rsplit("/", 1)[1]))
        elif host.endswith(".blob.core.windows.net") and method == "PUT":
            code, answer = put_blob(self.path, self.headers, body)
            return self.answer(code, answer)
        elif host in ("esb-te.mf.gov.pl", "esb2.mf.gov.pl") and method == "GET" and path.startswith("/jpkmicro/Status/"):
            return self.answer(200, status(path.rsplit("/", 1)[1]))
        elif host == "mikro-jpk.mf.gov.pl" and method == "GET":
            return self.answer(200, *mikro_page(query))
        elif host == "belrizo.mf.gov.pl" and method in ("GET", "POST"):
            form = urllib.parse.parse_qs(body.decode("utf-8"), keep_blank_values=True)
            return self.answer(200, belrizo_page(self.path, form), "text/html; charset=utf-8")
        self.answer(404, {"Code": 404, "Message": "Nie znaleziono: %s %s%s" % (method, host, path)})

    do_GET = do_POST = do_PUT = route


def make_certificate(folder):
    key, cert = os.path.join(folder, "key.pem"), os.path.join(folder, "cert.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-keyout", key, "-out", cert, "-subj", "/CN=mf.gov.pl stand-in",
                    "-addext", "subjectAltName=DNS:mf.gov.pl,DNS:*.mf.gov.pl,DNS:" + BLOB_HOST],
                   check=True, capture_output=True)
    return key, cert


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--register", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "vat_register.txt"))
    parser.add_argument("--log")
    parser.add_argument("--cert-out", help="copy the stand-in's certificate here (to trust it)")
    args = parser.parse_args()
    if os.path.exists(args.register):
        for line in open(args.register, encoding="utf-8"):
            fields = line.split()
            if len(fields) == 2 and not line.startswith("#"):
                register[fields[0]] = fields[1] == "czynny"
    folder = tempfile.mkdtemp(prefix="mf_stub_")
    key, cert = make_certificate(folder)
    if args.cert_out:
        with open(cert) as source, open(args.cert_out, "w") as target:
            target.write(source.read())
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(cert, key)
    server.log = args.log
    print("MF stand-in listening on 127.0.0.1:%d" % args.port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
