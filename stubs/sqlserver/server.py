#!/usr/bin/env python3
"""Stand-in for SQL Server, for running the collector where SQL Server cannot run.

It answers the SQL Server Browser (UDP 1434) for its instance name, and speaks TDS 7.4 on TCP
without encryption: PRELOGIN, LOGIN7 (user and password checked against the settings) and SQL
batches. The batches run for real on SQLite: each seed script in the data folder is loaded into a
database of its name, and the T-SQL that the collector uses is rewritten for SQLite, with sys.*
views built from the loaded databases, sp_configure/RECONFIGURE, table variables and xp_cmdshell,
which runs its command through this machine's shell.
"""
import argparse
import datetime
import os
import re
import socket
import socketserver
import sqlite3
import struct
import subprocess
import tempfile
import threading

HERE = os.path.dirname(os.path.abspath(__file__))
parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument('--port', type=int, default=1433)
parser.add_argument('--instance', default='SQLNG')
parser.add_argument('--user', default='sa')
parser.add_argument('--password', default='<sa-password>')
parser.add_argument('--data', default=os.path.join(HERE, 'data'))
parser.add_argument('--version', default='15.0.2000.5')
parser.add_argument('--edition', default='Developer Edition (64-bit)')
parser.add_argument('--max-server-memory', type=int, default=8192)
settings = parser.parse_args()
server_name = socket.gethostname() + '\\' + settings.instance
major, minor, build = (int(part) for part in settings.version.split('.')[:3])


class SqlError(Exception):
    def __init__(self, number, message):
        super().__init__(message)
        self.number = number


# ---- the databases ----

storage = tempfile.TemporaryDirectory()
db = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None)
db_lock = threading.Lock()
databases = []
for script in sorted(f for f in os.listdir(settings.data) if f.endswith('.sql')):
    name, path = script[:-4], os.path.join(storage.name, script[:-4] + '.db')
    with sqlite3.connect(path) as seed, open(os.path.join(settings.data, script), encoding='utf-8') as f:
        seed.executescript(f.read())
    db.execute('ATTACH DATABASE ? AS ' + name, (path,))
    databases.append((name, path))
db.execute("ATTACH DATABASE ':memory:' AS sys")
db.executescript('''
    CREATE TABLE sys.databases (database_id INT, name TEXT);
    CREATE TABLE sys.master_files (database_id INT, file_id INT, name TEXT, size INT);
    CREATE TABLE sys.configurations (name TEXT, value INT, value_in_use INT);''')
db.executemany('INSERT INTO sys.configurations VALUES (?, ?, ?)', [
    ('max server memory (MB)', settings.max_server_memory, settings.max_server_memory),
    ('show advanced options', 0, 0), ('xp_cmdshell', 0, 0)])


def refresh_sys_views():
    """User databases get ids from 5 on, as on SQL Server; size is in 8 KB pages of their file."""
    db.execute('DELETE FROM sys.databases')
    db.execute('DELETE FROM sys.master_files')
    for database_id, (name, path) in enumerate(databases, start=5):
        db.execute('INSERT INTO sys.databases VALUES (?, ?)', (database_id, name))
        db.execute('INSERT INTO sys.master_files VALUES (?, 1, ?, ?)', (database_id, name, -(-os.path.getsize(path) // 8192)))


def tsql_format(value, pattern):
    if value is None:
        return None
    moment = datetime.datetime.fromisoformat(str(value))
    return moment.strftime(pattern.replace('yyyy', '%Y').replace('MM', '%m').replace('dd', '%d'))


def tsql_round(value, digits):
    """ROUND keeps an integer an integer, as in T-SQL."""
    return value if value is None or isinstance(value, int) else round(value, digits)


db.create_function('FORMAT', 2, tsql_format)
db.create_function('ROUND', 2, tsql_round)
db.create_function('SERVERPROPERTY', 1, lambda name: {
    'productversion': settings.version, 'edition': settings.edition}.get(name.lower()))

# ---- T-SQL to SQLite ----

TOKEN = re.compile(r"\s+|--[^\n]*|/\*.*?\*/|'(?:[^']|'')*'|\d+\.\d+|@?\w+|<>|<=|>=|!=|.", re.S)
STARTS = {'SELECT', 'WITH', 'EXEC', 'EXECUTE', 'RECONFIGURE', 'DECLARE', 'INSERT'}


def split_statements(sql):
    """Splits a batch into statements (lists of tokens) at ';' and at top-level keywords that
    start a statement, except a CTE's SELECT and the EXEC or SELECT of an INSERT."""
    statements, current, depth, seen = [], [], 0, set()
    for token in TOKEN.findall(sql):
        if token.startswith('--') or token.startswith('/*'):
            token = ' '
        word = token.upper()
        if token == ';' or (depth == 0 and word in STARTS and current and not (
                current[0].upper() == 'WITH' and word == 'SELECT' and 'SELECT' not in seen
                or current[0].upper() == 'INSERT' and word in ('EXEC', 'SELECT') and not seen & {'EXEC', 'SELECT'})):
            statements.append(current)
            current, seen = [], set()
        if token == ';':
            continue
        depth += (token == '(') - (token == ')')
        if depth == 0:
            seen.add(word)
        if token.strip() or current:
            current.append(token)
    statements.append(current)
    return [[t for t in s if t.strip()] for s in statements if any(t.strip() for t in s)]


def literal(token):
    return token[1:-1].replace("''", "'")


def to_sqlite(tokens):
    out, limit, depth, i = [], None, 0, 0
    while i < len(tokens):
        token, word = tokens[i], tokens[i].upper()
        depth += (token == '(') - (token == ')')
        if token == '.' and i + 2 < len(tokens) and tokens[i + 1].upper() == 'DBO' and tokens[i + 2] == '.':
            i += 2  # DB.dbo.table -> DB.table
        elif token == '.' and i + 1 < len(tokens) and tokens[i + 1] == '.':
            i += 1  # DB..table -> DB.table
        if word == 'TOP' and depth == 0 and tokens[i + 1].isdigit():
            limit, i = tokens[i + 1], i + 2
            continue
        if token == '+' and (out[-1].startswith("'") or tokens[i + 1].startswith("'")):
            token = '||'  # + beside a string literal concatenates
        elif word == 'CONVERT':  # CONVERT(type, expr) -> CAST(expr AS type)
            close, level = i + 1, 0
            while True:
                level += (tokens[close] == '(') - (tokens[close] == ')')
                if level == 0:
                    break
                close += 1
            tokens = tokens[:i] + ['CAST', '('] + tokens[i + 4:close] + ['AS', tokens[i + 2], ')'] + tokens[close + 1:]
            token = 'CAST'
        elif token.startswith('@'):
            token = '"' + token + '"'  # table variable
        out.append(token)
        i += 1
    return ' '.join(out) + (' LIMIT ' + limit if limit else '')


def run_batch(sql):
    """Runs every statement of the batch; gives back (columns, rows) of the last SELECT."""
    result, table_variables = None, []
    try:
        refresh_sys_views()
        for tokens in split_statements(sql):
            words = [t.upper() for t in tokens]
            if words[0] in ('EXEC', 'EXECUTE') and words[1] == 'SP_CONFIGURE':
                name, value = literal(tokens[2]), int(tokens[4])
                if not db.execute('UPDATE sys.configurations SET value = ? WHERE name = ?', (value, name)).rowcount:
                    raise SqlError(15123, f"The configuration option '{name}' does not exist, or it may be an advanced option.")
            elif words[0] == 'RECONFIGURE':
                db.execute('UPDATE sys.configurations SET value_in_use = value')
            elif words[0] == 'DECLARE' and words[2] == 'TABLE':
                db.execute(f'CREATE TEMP TABLE "{tokens[1]}" ' + ' '.join(tokens[3:]))
                table_variables.append(tokens[1])
            elif words[0] == 'INSERT' and 'EXEC' in words:
                target, procedure = tokens[words.index('INTO') + 1], words.index('EXEC') + 1
                if words[procedure] != 'XP_CMDSHELL':
                    raise SqlError(2812, f"Could not find stored procedure '{tokens[procedure]}'.")
                if not db.execute("SELECT value_in_use FROM sys.configurations WHERE name = 'xp_cmdshell'").fetchone()[0]:
                    raise SqlError(15281, "SQL Server blocked access to procedure 'sys.xp_cmdshell' of component "
                                          "'xp_cmdshell' because this component is turned off as part of the "
                                          "security configuration for this server.")
                output = subprocess.run(literal(tokens[procedure + 1]), shell=True, text=True,
                                        stdout=subprocess.PIPE, stderr=subprocess.STDOUT).stdout
                db.executemany(f'INSERT INTO "{target}" VALUES (?)', [(line or None,) for line in output.splitlines()])
            else:
                cursor = db.execute(to_sqlite(tokens))
                if cursor.description:
                    result = ([c[0] for c in cursor.description], cursor.fetchall())
        return result
    except sqlite3.Error as error:
        raise SqlError(50000, str(error))
    finally:
        for name in table_variables:
            db.execute(f'DROP TABLE temp."{name}"')


# ---- TDS ----

def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(status=0, rowcount=0, curcmd=0xC1):
    return b'\xfd' + struct.pack('<HHQ', status, curcmd, rowcount)


def error(number, message, severity=16):
    text = message.encode('utf-16-le')
    return token(0xAA, struct.pack('<iBB', number, 1, severity) + struct.pack('<H', len(message)) + text
                 + b_varchar(server_name) + b_varchar('') + struct.pack('<i', 1)) + done(0x02)


def result_set(columns, rows):
    """One column type from each column's first value: bigint, float or nvarchar(4000)."""
    kinds = []
    for index in range(len(columns)):
        first = next((row[index] for row in rows if row[index] is not None), '')
        kinds.append(int if isinstance(first, int) else float if isinstance(first, float) else str)
    types = {int: b'\x26\x08', float: b'\x6d\x08', str: b'\xe7\x40\x1f\x09\x04\xd0\x00\x34'}
    data = b'\x81' + struct.pack('<H', len(columns)) + b''.join(
        struct.pack('<IH', 0, 1) + types[kind] + b_varchar(name[:128]) for name, kind in zip(columns, kinds))
    for row in rows:
        data += b'\xd1'
        for kind, value in zip(kinds, row):
            if value is None:
                data += b'\xff\xff' if kind is str else b'\x00'
            elif kind is str:
                text = str(value).encode('utf-16-le')
                data += struct.pack('<H', len(text)) + text
            else:
                data += b'\x08' + struct.pack('<q' if kind is int else '<d', kind(value))
    return data + done(0x10, len(rows))


class TdsConnection(socketserver.BaseRequestHandler):
    PACKET_SIZE = 4096

    def receive(self):
        message = b''
        while True:
            header = self.read(8)
            if len(header) < 8:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            message += self.read(length - 8)
            if status & 1:
                return kind, message

    def read(self, count):
        data = b''
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                break
            data += chunk
        return data

    def send(self, payload, kind=4):
        size = self.PACKET_SIZE - 8
        for number, start in enumerate(range(0, max(len(payload), 1), size), start=1):
            chunk = payload[start:start + size]
            last = start + size >= len(payload)
            self.request.sendall(struct.pack('>BBHHBB', kind, int(last), len(chunk) + 8, 0, number % 256, 0) + chunk)

    def handle(self):
        while True:
            kind, message = self.receive()
            if kind is None:
                return
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                if not self.login(message):
                    return
            elif kind == 0x01:
                headers_length = struct.unpack_from('<I', message)[0]
                with db_lock:
                    try:
                        result = run_batch(message[headers_length:].decode('utf-16-le'))
                        self.send(result_set(*result) if result else done())
                    except SqlError as failure:
                        self.send(error(failure.number, str(failure)))
            elif kind == 0x06:
                self.send(done(0x20))
            else:
                self.send(error(40020, 'The request is not supported by this server.'))

    def prelogin(self):
        """VERSION, ENCRYPTION (2: not supported, so no TLS), INSTOPT, THREADID and MARS."""
        options = [(0, struct.pack('>BBHH', major, minor, build, 0)), (1, b'\x02'), (2, b'\x00'),
                   (3, struct.pack('>I', threading.get_ident() & 0xFFFFFFFF)), (4, b'\x00')]
        offset, head, body = 5 * len(options) + 1, b'', b''
        for option, value in options:
            head += struct.pack('>BHH', option, offset + len(body), len(value))
            body += value
        return head + b'\xff' + body

    def login(self, message):
        def field(position):
            offset, length = struct.unpack_from('<HH', message, position)
            return message[offset:offset + 2 * length]

        user = field(40).decode('utf-16-le')
        # LOGIN7 sends the password with each byte's nibbles swapped and XORed with 0xA5.
        password = bytes(((b ^ 0xA5) << 4 & 0xF0) | (b ^ 0xA5) >> 4 for b in field(44)).decode('utf-16-le')
        if (user, password) != (settings.user, settings.password):
            self.send(error(18456, f"Login failed for user '{user}'.", severity=14))
            return False
        self.send(token(0xE3, b'\x01' + b_varchar('master') + b_varchar('master'))
                  + token(0xE3, b'\x04' + b_varchar(str(self.PACKET_SIZE)) + b_varchar(str(self.PACKET_SIZE)))
                  + token(0xAD, b'\x01' + bytes([0x74, 0, 0, 4]) + b_varchar('Microsoft SQL Server')
                          + bytes([major, minor, build >> 8, build & 0xFF]))
                  + done())
        return True


def browser():
    """SQL Server Browser: a CLNT_UCAST_INST request for this instance gets its TCP port."""
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind(('127.0.0.1', 1434))
    while True:
        request, sender = udp.recvfrom(1024)
        if request[:1] == b'\x04' and request[1:].rstrip(b'\0').decode(errors='replace').lower() == settings.instance.lower():
            answer = (f'ServerName;{socket.gethostname()};InstanceName;{settings.instance};IsClustered;No;'
                      f'Version;{settings.version};tcp;{settings.port};;').encode()
            udp.sendto(b'\x05' + struct.pack('<H', len(answer)) + answer, sender)


if __name__ == '__main__':
    threading.Thread(target=browser, daemon=True).start()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    with socketserver.ThreadingTCPServer(('127.0.0.1', settings.port), TdsConnection) as tcp:
        print(f'SQL Server stand-in {server_name} on 127.0.0.1:{settings.port}', flush=True)
        tcp.serve_forever()
