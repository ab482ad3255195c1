#!/usr/bin/env python3
"""Stand-in for PriviNex's center server (and the update host), so the relay can be configured
and synced on a machine without the real center. HTTPS, state in memory, stores from stores.json.

The relay's side: the endpoints PriviNex calls (stores, enrollment, verify-store, register,
latest, report, precache-report, wallpaper download) and /downloads/ from a folder.
The center admin's side, for whoever runs this (e.g. with curl):
  GET  /admin/state                             stores, requests, wallpapers, tasks, relays
  POST /admin/enrollments/<id>/approve|reject   decide an enrollment request
  POST /admin/stores/<id>/wallpaper?version=V&filename=F   body: the file; becomes current
  POST /admin/stores/<id>/precache?version=V&filename=F    body: the file; a precache task
  (an optional sha256=H declares another hash than the bytes have, as a broken upload would;
  delay=S holds each download of the file S seconds, as a slow link would)
"""
import argparse, hashlib, json, os, re, secrets, ssl, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

lock = threading.Lock()
stores = []          # [{id, code, name}]
credentials = {}     # store id -> bearer credential
enrollments = {}     # request id -> {storeId, deviceName, pollSecret, status, expiresAt}
wallpapers = {}      # wallpaper id -> {id, storeId, version, filename, sha256, size, data}
current = {}         # store id -> wallpaper id
tasks = []           # [{taskId, storeId, wallpaperId}]
relays = {}          # relay id -> {storeId, identity, reports, precacheReports}
downloads = None


class Refused(Exception):
    def __init__(self, status, error):
        super().__init__(error)
        self.status = status


def store(store_id):
    found = [s for s in stores if s['id'] == store_id]
    if not found:
        raise Refused(404, '门店不存在')
    return found[0]


def public(w):
    return {k: w[k] for k in ('id', 'version', 'filename', 'sha256', 'size')} | {
        'downloadUrl': '/api/relay/wallpapers/%d/file' % w['id']}


def publish(store_id, query, data):
    store(store_id)
    if not data:
        raise Refused(400, '文件为空')
    wid = len(wallpapers) + 1
    w = {'id': wid, 'storeId': store_id, 'version': query.get('version', ['v%d' % wid])[0],
         'filename': query.get('filename', ['wallpaper-%d.jpg' % wid])[0],
         'sha256': query.get('sha256', [hashlib.sha256(data).hexdigest()])[0], 'size': len(data), 'data': data,
         'delay': float(query.get('delay', ['0'])[0])}
    wallpapers[wid] = w
    return w


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def reply(self, status, body, kind='application/json; charset=utf-8'):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def authorized(self, store_id):
        header = self.headers.get('Authorization') or ''
        if not header.startswith('Bearer ') or credentials.get(store_id) != header[7:]:
            raise Refused(401, '门店授权无效')

    def do_GET(self):
        self.handle_call('GET')

    def do_POST(self):
        self.handle_call('POST')

    def handle_call(self, method):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        raw = self.body() if method == 'POST' else b''
        self.delay = 0
        try:
            with lock:
                result = self.route(method, url.path, query, raw)
            time.sleep(self.delay)
            if isinstance(result, bytes):
                self.reply(200, result, 'application/octet-stream')
            else:
                self.reply(200, {'ok': True} | result)
        except Refused as e:
            self.reply(e.status, {'ok': False, 'error': str(e)})
        except (ValueError, KeyError, TypeError) as e:
            self.reply(400, {'ok': False, 'error': '请求无效：%s' % e})

    def route(self, method, path, query, raw):
        call = (method, path)
        sent = json.loads(raw or b'{}') if method == 'POST' and path.startswith('/api/') else {}
        if call == ('GET', '/api/client/stores'):
            return {'stores': stores}
        if call == ('POST', '/api/relay-enrollment'):
            sid = int(sent['storeId'])
            store(sid)
            rid, secret = secrets.token_hex(16), secrets.token_hex(16)
            enrollments[rid] = {'storeId': sid, 'deviceName': sent.get('deviceName'), 'pollSecret': secret,
                                'status': 'pending', 'expiresAt': int((time.time() + 7 * 86400) * 1000)}
            return {'requestId': rid, 'pollSecret': secret, 'expiresAt': enrollments[rid]['expiresAt']}
        m = re.fullmatch(r'/api/relay-enrollment/([^/]+)/poll', path)
        if method == 'POST' and m:
            e = enrollments.get(m.group(1))
            if e is None or not secrets.compare_digest(e['pollSecret'], str(sent.get('pollSecret'))):
                raise Refused(404, '授权申请不存在')
            approved = e['status'] == 'approved'
            return {'approved': approved, 'rejected': e['status'] == 'rejected', 'storeId': e['storeId'],
                    'credential': credentials[e['storeId']] if approved else None}
        if call == ('POST', '/api/client/verify-store'):
            self.authorized(int(sent['storeId']))
            return {}
        if method == 'POST' and path.startswith('/api/relay/'):
            sid = int(sent['storeId'])
            self.authorized(sid)
            relay = relays.setdefault(sent['relayId'], {'storeId': sid, 'identity': None, 'reports': [], 'precacheReports': []})
            if path == '/api/relay/register':
                relay['identity'] = sent
                return {}
            if path == '/api/relay/latest':
                w = wallpapers.get(current.get(sid))
                targets = [{'taskId': t['taskId'], 'wallpaper': public(wallpapers[t['wallpaperId']])}
                           for t in tasks if t['storeId'] == sid]
                return {'wallpaper': public(w) if w else None, 'precacheTargets': targets}
            if path in ('/api/relay/report', '/api/relay/precache-report'):
                relay['reports' if path == '/api/relay/report' else 'precacheReports'].append(
                    dict(sent, at=time.strftime('%Y-%m-%dT%H:%M:%S')))
                return {}
        m = re.fullmatch(r'/api/relay/wallpapers/(\d+)/file', path)
        if method == 'GET' and m:
            w = wallpapers.get(int(m.group(1)))
            sid = int(query['storeId'][0])
            self.authorized(sid)
            if w is None or w['storeId'] != sid:
                raise Refused(404, '壁纸不存在')
            self.delay = w['delay']
            return w['data']
        if method == 'GET' and path.startswith('/downloads/') and downloads:
            name = os.path.basename(path)
            file = os.path.join(downloads, name)
            if name and os.path.isfile(file):
                with open(file, 'rb') as f:
                    return f.read()
            raise Refused(404, '文件不存在')
        if call == ('GET', '/admin/state'):
            return {'stores': stores, 'enrollments': enrollments, 'current': current, 'tasks': tasks, 'relays': relays,
                    'wallpapers': [dict(public(w), storeId=w['storeId']) for w in wallpapers.values()]}
        m = re.fullmatch(r'/admin/enrollments/([^/]+)/(approve|reject)', path)
        if method == 'POST' and m:
            if m.group(1) not in enrollments:
                raise Refused(404, '授权申请不存在')
            enrollments[m.group(1)]['status'] = {'approve': 'approved', 'reject': 'rejected'}[m.group(2)]
            return {'enrollment': enrollments[m.group(1)]}
        m = re.fullmatch(r'/admin/stores/(\d+)/(wallpaper|precache)', path)
        if method == 'POST' and m:
            sid = int(m.group(1))
            w = publish(sid, query, raw)
            if m.group(2) == 'wallpaper':
                current[sid] = w['id']
                return {'wallpaper': public(w)}
            tasks.append({'taskId': len(tasks) + 1, 'storeId': sid, 'wallpaperId': w['id']})
            return {'task': tasks[-1], 'wallpaper': public(w)}
        raise Refused(404, '接口不存在')


def main():
    global downloads
    here = os.path.dirname(os.path.abspath(__file__))
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument('--port', type=int, default=8443)
    p.add_argument('--host', default='127.0.0.1')
    p.add_argument('--cert', required=True)
    p.add_argument('--key', required=True)
    p.add_argument('--stores', default=os.path.join(here, 'stores.json'))
    p.add_argument('--downloads', help='folder served under /downloads/ (the update host)')
    a = p.parse_args()
    downloads = a.downloads
    with open(a.stores, encoding='utf-8') as f:
        stores.extend(json.load(f))
    for s in stores:
        credentials[s['id']] = secrets.token_urlsafe(24)
    server = ThreadingHTTPServer((a.host, a.port), Handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(a.cert, a.key)
    server.socket = ctx.wrap_socket(server.socket, server_side=True)
    print('center stand-in on https://%s:%d' % (a.host, a.port), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
