# Stand-in for the release CDN (cdn.releases-host.example, cdn.updates.example) and the Adoptium assets API
# (api.adoptium.net): Python's own static file server, over HTTPS on 127.0.0.1:443, serving the folder it is given.
# The query strings the clients add (?t=, ?v=, the API's filters) are ignored by http.server.
import functools
import http.server
import ssl
import sys

root, cert, key = sys.argv[1:4]
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
