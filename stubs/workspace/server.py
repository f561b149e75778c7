# Stand-in for the TALRATEC workspace web app (https://www.workspace.example/talratec/...):
# serves a projects page and one canvas over HTTPS on a loopback port, then runs the given
# program with Chromium's host rules pointing www.workspace.example here, and ends with it.
import http.server, os, ssl, subprocess, sys, tempfile, threading

HERE = os.path.dirname(os.path.abspath(__file__))
CANVAS = os.path.join(HERE, "..", "..", "src", "DesktopApp", "Fixture.html")
PROJECTS = """<!doctype html><html lang="zh-CN"><head><meta charset="utf-8"><title>TALRATEC 项目</title></head>
<body style="font:14px 'Microsoft YaHei UI',sans-serif;margin:40px"><h1>我的项目</h1>
<p><a href="/talratec/projects/demo/canvas">演示项目</a></p></body></html>"""


class Workspace(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/talratec/projects":
            body = PROJECTS.encode()
        elif path == "/talratec/projects/demo/canvas":
            with open(CANVAS, "rb") as canvas:
                body = canvas.read()
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


with tempfile.TemporaryDirectory() as folder:
    key, cert = os.path.join(folder, "key.pem"), os.path.join(folder, "cert.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj",
                    "/CN=www.workspace.example", "-keyout", key, "-out", cert], check=True, capture_output=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Workspace)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    port = server.server_address[1]
    os.environ["WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS"] = (
        f'--host-resolver-rules="MAP www.workspace.example 127.0.0.1:{port}" --ignore-certificate-errors')
    sys.exit(subprocess.call(sys.argv[1:]))
