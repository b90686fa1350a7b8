#!/usr/bin/env python3
# Replacement of the remote-assistance service, for running and testing Galnelix portátil on
# this machine. It is NOT the real service: it keeps everything in memory and implements the
# contract in API.md with the Python 3 standard library only.
"""Usage: python3 server.py --port N [--data PATH]

Binds 127.0.0.1 only (--port 0 picks a free port), prints `ready http://127.0.0.1:PORT/` once
it listens and logs one line per request (method, path, status) to stderr. The accounts come
from --data, by default accounts.json beside this file.
"""
import argparse, base64, binascii, hmac, json, os, re, secrets, sys, threading, time, traceback
import unicodedata
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from types import SimpleNamespace
from urllib.parse import urlsplit

LOGIN_TTL = 90                      # seconds a device login lives after creation or heartbeat
MAX_LOGINS, MAX_SESSIONS = 5, 3     # live logins per account; pending+active sessions per account
MAX_BODY = 2 * 1024 * 1024          # request bodies (a 1 MiB file is ~1.4 MB of base64)
TEXT_LIMIT, FILE_LIMIT = 32768, 1048576
ROLES = ('operator', 'admin', 'owner')
LIVE = ('pending', 'active')
SAFE_ID = re.compile(r'[A-Za-z0-9_-]{1,128}')
GUID = re.compile(r'[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}')
RESERVED = re.compile(r'CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³]', re.I)
BAD_NAME_CHARS = set('"<>|:*?\\/') | {chr(c) for c in range(32)}  # Path.GetInvalidFileNameChars

class ApiError(Exception):
    def __init__(self, status, code):
        super().__init__(code)
        self.status, self.code = status, code

def fail(status=400, code='bad_request'):
    raise ApiError(status, code)

def new_id():
    return secrets.token_urlsafe(16)  # 22 characters of [A-Za-z0-9_-]

# ---- body validation: anything malformed is 400 bad_request ----

def text(body, key, limit=128, optional=False):
    value = body.get(key)
    if value is None and optional: return None
    if not isinstance(value, str) or not value or len(value) > limit: fail()
    return value

def integer(body, key):
    value = body.get(key)
    if type(value) is not int: fail()  # JSON integer, not true/false
    return value

def flag(body, key):
    value = body.get(key)
    if not isinstance(value, bool): fail()
    return value

def fraction(body, key):
    value = body.get(key)
    if type(value) not in (int, float) or not 0 <= value <= 1: fail()
    return value

def decode64(value):
    if not isinstance(value, str): fail()
    try: return base64.b64decode(value, validate=True)
    except (binascii.Error, ValueError): fail()

def valid_file_name(name):
    """ExchangeOffer.ValidName: lengths count UTF-16 units, as .NET strings do."""
    if not name.strip() or len(name.encode('utf-16-le', 'surrogatepass')) // 2 > 120: return False
    if name.endswith(('.', ' ')) or any(
            c in BAD_NAME_CHARS or (ord(c) < 0x10000 and unicodedata.category(c) in ('Cc', 'Cf'))
            for c in name):
        return False
    return not RESERVED.fullmatch(name.split('.')[0].rstrip())

def monitor_in_range(receiver, index):
    # Only indexes of the receiver's last posted monitor list; before any frame, only 0.
    if not 0 <= index < len(receiver['monitors'] or [None]): fail()

# ---- the service: all state behind one lock, handlers run with it held ----

ROUTES = []  # (method, path pattern, handler); handlers return the answer or raise ApiError
EXCHANGE = r'v1/exchanges/([^/]+)/(receiver|operator)'

def route(method, pattern):
    def register(handler):
        ROUTES.append((method, re.compile(pattern), handler))
        return handler
    return register

class Service:
    def __init__(self, accounts):
        self.lock = threading.Lock()
        self.accounts = {a['email'].lower(): a for a in accounts}
        self.logins = {}        # loginId -> login (live, expired or closed)
        self.login_tokens = {}  # deviceToken -> login (live or expired)
        self.receivers = {}     # receiverToken -> registration
        self.stable_ids = {}    # receiverKey -> stable id, kept across registrations
        self.codes = {}         # receiverKey -> its last temporary code, kept across registrations
        self.requests = {}      # requestId -> request, which is also the session record
        self.sessions = {}      # sessionId -> the same request

    # -- helpers --
    def sweep(self, now):
        for login in self.logins.values():
            if login['state'] == 'live' and now >= login['expires']:
                self.close_login(login, 'expired')

    def close_login(self, login, state):
        login['state'] = state
        if state == 'closed':  # an expired token stays known, for 410 on its own heartbeat
            self.login_tokens.pop(login['token'], None)
        for request in self.requests.values():
            if request['login'] is login: self.end(request)

    def end(self, request):
        if request['state'] in LIVE: request['state'] = 'ended'
        if request['receiver']['current'] is request: request['receiver']['current'] = None
        request.update(frame=None, inputs=[], offers={'receiver': None, 'operator': None})

    def drop_receiver(self, receiver):
        if receiver['current']: self.end(receiver['current'])
        del self.receivers[receiver['token']]

    def device(self, ctx):
        login = self.login_tokens.get(ctx.token)
        if not login or login['state'] != 'live': fail(401, 'invalid_token')
        return login

    def receiver(self, ctx):
        receiver = self.receivers.get(ctx.token)
        if not receiver: fail(401, 'invalid_token')
        return receiver

    def own(self, ctx, table, key):
        login = self.device(ctx)
        request = table.get(key)
        if not request or request['email'] != login['email']: fail(404, 'not_found')
        return request

    def live_logins(self, email):
        return [l for l in self.logins.values() if l['state'] == 'live' and l['email'] == email]

    # -- accounts and device logins --
    @route('POST', r'v1/device-logins')
    def create_login(self, ctx):
        body = ctx.body
        email, name = text(body, 'email', 254), text(body, 'deviceName', 80)
        installation = text(body, 'installationId', 128)
        account = self.accounts.get(email.lower())
        if not account or not ctx.token or not hmac.compare_digest(
                account['credential'].encode(), ctx.token.encode('utf-8', 'replace')):
            fail(401, 'invalid_credentials')
        asked = {'email': email, 'deviceName': name, 'installationId': installation}
        if ctx.idempotency_key:
            for login in self.logins.values():
                if login['state'] == 'live' and login['key'] == ctx.idempotency_key:
                    if login['asked'] != asked: fail(409, 'idempotency_conflict')
                    return {'loginId': login['id'], 'deviceToken': login['token']}
        mine = self.live_logins(account['email'])
        if any(l['installationId'] == installation for l in mine):
            fail(409, 'device_already_logged_in')
        if len(mine) >= MAX_LOGINS: fail(409, 'device_limit')
        login = {'id': new_id(), 'token': secrets.token_urlsafe(32), 'email': account['email'],
                 'deviceName': name, 'installationId': installation, 'key': ctx.idempotency_key,
                 'asked': asked, 'state': 'live', 'expires': ctx.now + LOGIN_TTL}
        self.logins[login['id']] = self.login_tokens[login['token']] = login
        return {'loginId': login['id'], 'deviceToken': login['token']}

    @route('GET', r'v1/memberships')
    def memberships(self, ctx):
        account = self.accounts[self.device(ctx)['email'].lower()]
        keys = ('id', 'organizationName', 'role', 'status')
        return {'memberships': [{k: m[k] for k in keys} for m in account['memberships']]}

    @route('POST', r'v1/device-logins/([^/]+)/heartbeat')
    def heartbeat(self, ctx, login_id):
        caller = self.login_tokens.get(ctx.token)
        if caller and caller['state'] == 'expired' and caller['id'] == login_id:
            fail(410, 'resource_expired')
        caller = self.device(ctx)
        target = self.logins.get(login_id)
        if not target or target['email'] != caller['email']: fail(404, 'not_found')
        if target is not caller: fail(403, 'wrong_device')
        caller['expires'] = ctx.now + LOGIN_TTL
        return {}

    @route('GET', r'v1/device-logins')
    def list_logins(self, ctx):
        mine = self.live_logins(self.device(ctx)['email'])
        return {'deviceLogins': [{'id': l['id'], 'deviceName': l['deviceName']} for l in mine]}

    @route('DELETE', r'v1/device-logins/([^/]+)')
    def close(self, ctx, login_id):
        caller = self.device(ctx)
        target = self.logins.get(login_id)
        if not target or target['state'] != 'live' or target['email'] != caller['email']:
            fail(404, 'not_found')
        self.close_login(target, 'closed')
        return {}

    # -- receiver side --
    @route('POST', r'v1/receivers')
    def register(self, ctx):
        key = text(ctx.body, 'receiverKey', 1024)
        for old in [r for r in self.receivers.values() if r['key'] == key]: self.drop_receiver(old)
        # A key keeps its code; a new one is never a code that another key holds.
        used = {code for other, code in self.codes.items() if other != key}
        receiver_id = self.codes.get(key)
        while receiver_id is None or receiver_id in used:
            receiver_id = '-'.join(secrets.token_hex(2).upper() for _ in range(3))
        self.codes[key] = receiver_id
        receiver = {'token': secrets.token_urlsafe(32), 'receiverId': receiver_id, 'key': key,
                    'stableId': self.stable_ids.setdefault(key, new_id()),
                    'monitors': None, 'current': None}
        self.receivers[receiver['token']] = receiver
        return {'receiverId': receiver_id, 'receiverToken': receiver['token']}

    @route('GET', r'v1/receiver')
    def receiver_state(self, ctx):
        request = self.receiver(ctx)['current']
        if not request: return {'state': 'waiting'}
        state = {'state': 'requested', 'requestId': request['id'],
                 'operatorEmail': request['email'], 'organizationName': request['org']}
        if request['state'] == 'active':
            state.update(state='active', sessionId=request['sessionId'],
                         controlAllowed=request['control'], monitorIndex=request['monitor'])
        return state

    @route('POST', r'v1/receiver/answer')
    def answer(self, ctx):
        receiver, body = self.receiver(ctx), ctx.body
        request_id, approved = text(body, 'requestId'), flag(body, 'approved')
        control = flag(body, 'controlAllowed') if 'controlAllowed' in body else False
        request = self.requests.get(request_id)
        if not request or request['receiver'] is not receiver: fail(404, 'not_found')
        if request['state'] != 'pending': fail(410, 'resource_expired')
        if not approved:
            request['state'], receiver['current'] = 'denied', None
            return {'state': 'waiting'}
        request.update(state='active', control=control, approved=True)
        return {'state': 'active', 'sessionId': request['sessionId']}

    @route('POST', r'v1/receiver/frame')
    def frame(self, ctx):
        receiver, body = self.receiver(ctx), ctx.body
        session_id, jpeg, monitors = text(body, 'sessionId'), body.get('jpeg'), body.get('monitors')
        if not decode64(jpeg) or not isinstance(monitors, list) or not 1 <= len(monitors) <= 64 \
                or not all(isinstance(m, str) for m in monitors):
            fail()
        index = integer(body, 'monitorIndex')
        if not 0 <= index < len(monitors): fail()
        request = self.sessions.get(session_id)
        if not request or request['receiver'] is not receiver: fail(404, 'not_found')
        if request['state'] != 'active': fail(410, 'resource_expired')
        receiver['monitors'] = list(monitors)
        request['frame'] = {'jpeg': jpeg, 'monitors': list(monitors), 'monitorIndex': index}
        inputs, request['inputs'] = request['inputs'], []
        return {'monitorIndex': request['monitor'], 'inputs': inputs}

    @route('DELETE', r'v1/receiver')
    def unregister(self, ctx):
        self.drop_receiver(self.receiver(ctx))
        return {}

    # -- requests and sessions (operator side) --
    @route('POST', r'v1/requests')
    def create_request(self, ctx):
        login, body = self.device(ctx), ctx.body
        receiver_id, membership_id = text(body, 'receiverId'), text(body, 'membershipId')
        stable_id = text(body, 'stableId', optional=True)
        account = self.accounts[login['email'].lower()]
        membership = next((m for m in account['memberships'] if m['id'] == membership_id), None)
        if not membership or membership['status'] != 'active' or membership['role'] not in ROLES:
            fail(403, 'membership_required')
        receiver = next((r for r in self.receivers.values() if r['receiverId'] == receiver_id
                         and stable_id in (None, r['stableId'])), None)
        if not receiver: fail(404, 'receiver_not_found')
        if receiver['current']: fail(409, 'receiver_busy')
        if sum(r['email'] == login['email'] and r['state'] in LIVE
               for r in self.requests.values()) >= MAX_SESSIONS:
            fail(409, 'session_limit')
        request = {'id': new_id(), 'sessionId': new_id(), 'email': login['email'], 'login': login,
                   'org': membership['organizationName'], 'receiver': receiver,
                   'state': 'pending', 'approved': False, 'control': False, 'monitor': 0,
                   'frame': None, 'inputs': [], 'offers': {'receiver': None, 'operator': None}}
        self.requests[request['id']] = self.sessions[request['sessionId']] = request
        receiver['current'] = request
        return {'requestId': request['id']}

    @route('GET', r'v1/remote-sessions')
    def list_sessions(self, ctx):
        email = self.device(ctx)['email']
        return {'remoteSessions': [
            {'sessionId': r['sessionId'], 'receiverId': r['receiver']['receiverId'],
             'deviceName': r['login']['deviceName']}
            for r in self.requests.values() if r['email'] == email and r['state'] in LIVE]}

    @route('DELETE', r'v1/remote-sessions/([^/]+)')
    def end_session(self, ctx, session_id):
        self.end(self.own(ctx, self.sessions, session_id))
        return {}

    @route('GET', r'v1/requests/([^/]+)')
    def read_request(self, ctx, request_id):
        request = self.own(ctx, self.requests, request_id)
        return {'state': request['state'], 'sessionId': request['sessionId'],
                'receiverId': request['receiver']['receiverId'],
                'controlAllowed': request['control'],
                'stableId': request['receiver']['stableId'] if request['approved'] else None,
                'frame': request['frame']}

    @route('POST', r'v1/requests/([^/]+)/monitor')
    def choose_monitor(self, ctx, request_id):
        request = self.own(ctx, self.requests, request_id)
        if request['state'] not in LIVE: fail(410, 'resource_expired')
        index = integer(ctx.body, 'monitorIndex')
        monitor_in_range(request['receiver'], index)
        request['monitor'] = index
        return {}

    @route('POST', r'v1/requests/([^/]+)/input')
    def queue_input(self, ctx, request_id):
        request, body = self.own(ctx, self.requests, request_id), ctx.body
        if request['state'] != 'active': fail(410, 'resource_expired')
        if not request['control']: fail(403, 'control_denied')
        if body.get('kind') != 'click' or body.get('button') not in ('left', 'right'): fail()
        click = {'kind': 'click', 'button': body['button'], 'x': fraction(body, 'x'),
                 'y': fraction(body, 'y'), 'monitorIndex': integer(body, 'monitorIndex')}
        monitor_in_range(request['receiver'], click['monitorIndex'])
        request['inputs'].append(click)
        return {}

    @route('DELETE', r'v1/requests/([^/]+)')
    def end_request(self, ctx, request_id):
        self.end(self.own(ctx, self.requests, request_id))
        return {}

    # -- exchange during a session --
    def exchange(self, ctx, session_id, side):
        """Returns the session's offer slots (one per sending side) and the side that sends to
        this caller."""
        login = self.device(ctx) if side == 'operator' else None
        request = self.sessions.get(session_id)
        if not request or login and request['email'] != login['email']: fail(404, 'not_found')
        if not login and ctx.token != request['receiver']['token']: fail(401, 'invalid_token')
        if request['state'] == 'pending': fail(404, 'not_found')  # nothing before the approval
        if request['state'] != 'active': fail(410, 'resource_expired')
        return request['offers'], ('operator' if side == 'receiver' else 'receiver')

    def waiting_offer(self, ctx, session_id, side, offer_id):
        offers, sender = self.exchange(ctx, session_id, side)
        offer = offers[sender]
        if not offer or offer['id'] != offer_id.lower(): fail(404, 'not_found')
        return offers, sender, offer

    @route('POST', EXCHANGE)
    def send_offer(self, ctx, session_id, side):
        offers, _ = self.exchange(ctx, session_id, side)
        body = ctx.body
        offer_id, kind, name = body.get('id'), body.get('kind'), body.get('name', '')
        if not isinstance(offer_id, str) or not GUID.fullmatch(offer_id) \
                or kind not in ('file', 'text', 'image') or not isinstance(name, str):
            fail()
        data = decode64(body.get('data'))
        if len(data) > (TEXT_LIMIT if kind == 'text' else FILE_LIMIT) \
                or (kind != 'file' and (not data or name != '')) \
                or (kind == 'file' and not valid_file_name(name)):
            fail()
        if kind == 'text':  # the receiving ExchangeOffer.ReadContent wants UTF-8 without NUL
            try: nul = '\0' in data.decode('utf-8')
            except UnicodeDecodeError: nul = True
            if nul: fail()
        if offers[side]: fail(409, 'exchange_busy')
        offers[side] = {'id': offer_id.lower(), 'kind': kind, 'name': name, 'data': data}
        return {'id': offer_id.lower()}

    @route('GET', EXCHANGE)
    def list_offers(self, ctx, session_id, side):
        offers, sender = self.exchange(ctx, session_id, side)
        offer = offers[sender]
        return {'offers': [{'id': offer['id'], 'kind': offer['kind'], 'name': offer['name'],
                            'size': len(offer['data'])}] if offer else []}

    @route('GET', EXCHANGE + r'/([^/]+)')
    def read_offer(self, ctx, session_id, side, offer_id):
        offer = self.waiting_offer(ctx, session_id, side, offer_id)[2]
        return {'id': offer['id'], 'kind': offer['kind'], 'name': offer['name'],
                'size': len(offer['data']), 'data': base64.b64encode(offer['data']).decode()}

    @route('DELETE', EXCHANGE + r'/([^/]+)')
    def remove_offer(self, ctx, session_id, side, offer_id):
        offers, sender, _ = self.waiting_offer(ctx, session_id, side, offer_id)
        offers[sender] = None
        return {}

# ---- HTTP ----

class Server(ThreadingHTTPServer):
    request_queue_size = 64  # the client opens several connections at once

class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'   # keep-alive; every answer carries a Content-Length
    service = None

    def dispatch(self):
        try:
            raw = self.read_body()
            path = urlsplit(self.path).path.lstrip('/')
            found = next(((handler, m.groups()) for method, pattern, handler in ROUTES
                          if method == self.command for m in [pattern.fullmatch(path)] if m), None)
            if not found: fail(404, 'not_found')
            body = self.parse(raw) if self.command == 'POST' else {}
            auth = self.headers.get('Authorization', '').split(None, 1)
            token = auth[1].strip() if len(auth) == 2 and auth[0].lower() == 'bearer' else None
            key = self.headers.get('Idempotency-Key', '').strip() or None
            with self.service.lock:
                now = time.monotonic()
                self.service.sweep(now)
                ctx = SimpleNamespace(token=token, idempotency_key=key, body=body, now=now)
                answer = found[0](self.service, ctx, *found[1])
            self.reply(200, answer)
        except ApiError as error:
            self.reply(error.status, {'code': error.code})
        except Exception:
            traceback.print_exc()
            self.close_connection = True
            self.reply(500, {'code': 'internal_error'})

    do_GET = do_POST = do_DELETE = do_PUT = do_PATCH = do_OPTIONS = do_HEAD = dispatch

    def read_body(self):
        try: length = int(self.headers.get('Content-Length') or 0)
        except ValueError: length = -1
        if self.headers.get('Transfer-Encoding') or not 0 <= length <= MAX_BODY:
            self.close_connection = True   # the body is left unread, so the connection goes
            fail()
        raw = self.rfile.read(length)
        if len(raw) != length:
            self.close_connection = True
            fail()
        return raw

    @staticmethod
    def parse(raw):
        try: body = json.loads(raw.decode('utf-8')) if raw.strip() else {}
        except (UnicodeDecodeError, ValueError, RecursionError): fail()
        if not isinstance(body, dict): fail()
        return body

    def reply(self, status, answer):
        data = json.dumps(answer, separators=(',', ':')).encode('ascii')
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        if self.close_connection: self.send_header('Connection', 'close')
        self.end_headers()
        if self.command != 'HEAD': self.wfile.write(data)

    def send_error(self, code, message=None, explain=None):
        # Malformed request lines or headers, caught by http.server itself.
        self.close_connection = True
        self.reply(int(code), {'code': 'bad_request'})

    def log_request(self, code='-', size='-'):
        sys.stderr.write('%s %s %d\n' % (self.command or '-', getattr(self, 'path', '-'),
                                         int(code)))
        sys.stderr.flush()

    def log_message(self, format, *args):
        pass  # one line per request is written by log_request

def load_accounts(path):
    with open(path, encoding='utf-8') as source:
        accounts = json.load(source)['accounts']
    for account in accounts:
        credential = account['credential']
        if len(credential) < 16 or any(not 33 <= ord(c) <= 126 for c in credential):
            raise SystemExit('%s: credential of %s must be 16+ visible ASCII characters'
                             % (path, account['email']))
        for membership in account['memberships']:
            if not SAFE_ID.fullmatch(membership['id']):
                raise SystemExit('%s: membership id %r is not a safe id' % (path, membership['id']))
    return accounts

def main(argv=None):
    parser = argparse.ArgumentParser(description='In-memory replacement of the assistance service.')
    parser.add_argument('--port', type=int, required=True, help='port on 127.0.0.1; 0 picks one')
    parser.add_argument('--data', default=os.path.join(os.path.dirname(os.path.abspath(__file__)),
                                                       'accounts.json'))
    args = parser.parse_args(argv)
    Handler.service = Service(load_accounts(args.data))
    server = Server(('127.0.0.1', args.port), Handler)
    print('ready http://127.0.0.1:%d/' % server.server_address[1], flush=True)
    try: server.serve_forever()
    except KeyboardInterrupt: pass
    finally: server.server_close()

if __name__ == '__main__':
    main()
