#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, for running and testing the page here; it is not SQL Server.

It speaks as much TDS 7.4 as System.Data.SqlClient needs (PRELOGIN, LOGIN7, SQL batches) on 127.0.0.1 at the
port of the SysBase connection string in web/Web.config, and runs each batch on an SQLite database file,
translating only the T-SQL forms this project sends. A new file gets db/sysBase.sql.
Usage: python3 stubs/sqlserver.py <database file>
"""
import os, re, socketserver, sqlite3, struct, sys

HERE = os.path.dirname(os.path.abspath(__file__))
STATEMENT = re.compile(r"'(?:[^']|'')*'|\[[^\]]*\]|[();]|\b(?:select|insert|update|delete|exec|execute|create)\b", re.I)
PROCEDURE = re.compile(r"\s*create\s+proc(?:edure)?\s+(\w+)(.*?)\bas\s+(?:begin\b(.*)\bend|(.*))\s*$", re.I | re.S)
EXEC = re.compile(r"\s*exec(?:ute)?\s+(\w+)(.*)$", re.I | re.S)
ARGUMENT = re.compile(r"'((?:[^']|'')*)'|([-+.\w]+)")


def statements(sql):
    """Splits a batch where the next statement starts (or at ;), outside strings and parentheses."""
    parts, start, depth = [], 0, 0
    for match in STATEMENT.finditer(sql):
        token = match.group()
        if token == '(':
            depth += 1
        elif token == ')':
            depth -= 1
        elif depth == 0 and token[0] not in "'[":
            parts.append(sql[start:match.start()])
            start = match.end() if token == ';' else match.start()
    parts.append(sql[start:])
    return [part for part in parts if part.strip()]


def translate(sql):
    sql = re.sub(r'\bisnull\s*\(', 'ifnull(', sql, flags=re.I)
    sql = re.sub(r'\bscope_identity\s*\(\s*\)', 'last_insert_rowid()', sql, flags=re.I)
    return re.sub(r'\bint\s+identity\s*\(\s*1\s*,\s*1\s*\)', 'integer', sql, flags=re.I)


def run(db, sql, parameters=None):
    """Runs a T-SQL batch; yields (column names or None, rows, row count) per statement."""
    procedure = PROCEDURE.match(sql)
    if procedure:
        name, head, block, body = procedure.groups()
        db.execute('insert or replace into _procedure values (?, ?, ?)', (name, ' '.join(re.findall(r'@(\w+)', head)), block or body))
        yield None, [], 0
        return
    for statement in statements(sql):
        call = EXEC.match(statement)
        if call:
            found = db.execute('select params, body from _procedure where name = ?', (call.group(1),)).fetchone()
            if found is None:
                raise sqlite3.OperationalError("Could not find stored procedure '%s'." % call.group(1))
            values = [text.replace("''", "'") if word == '' else word for text, word in ARGUMENT.findall(call.group(2))]
            yield from run(db, found[1], dict(zip(found[0].split(), values)))
            continue
        cursor = db.execute(translate(statement), parameters or {})
        if cursor.description:
            rows = cursor.fetchall()
            yield [column[0] for column in cursor.description], rows, len(rows)
        else:
            yield None, [], max(cursor.rowcount, 0)


def b_varchar(text):
    data = text.encode('utf-16-le')
    return bytes([len(data) // 2]) + data


def us_varchar(text):
    data = text.encode('utf-16-le')
    return struct.pack('<H', len(data) // 2) + data


def done(status, count):
    return struct.pack('<BHHQ', 0xFD, status, 0xC1, count)


def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body


def result(columns, rows):
    out = struct.pack('<BH', 0x81, len(columns))
    for name in columns:
        out += struct.pack('<IHBH', 0, 1, 0xE7, 8000) + b'\x09\x04\xd0\x00\x34' + b_varchar(name)
    for row in rows:
        out += b'\xd1'
        for value in row:
            data = str(value).encode('utf-16-le')
            out += b'\xff\xff' if value is None else struct.pack('<H', len(data)) + data
    return out


def error(message):
    return token(0xAA, struct.pack('<IBB', 50000, 1, 16) + us_varchar(message) + b_varchar('sqlserver.py') + b_varchar('') + struct.pack('<I', 1)) + done(0x02, 0)


def answer(db, sql):
    out, last = b'', None
    try:
        for columns, rows, count in run(db, sql):
            if last is not None:
                out += done(0x11, last)
            out += result(columns, rows) if columns else b''
            last = count
    except (sqlite3.Error, ValueError) as failure:
        return out + (done(0x11, last) if last is not None else b'') + error(str(failure))
    return out + done(0x10, last or 0)


def prelogin():
    options = [(0, b'\x0f\x00\x07\xd0\x00\x00'), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
    head, data = b'', b''
    for option, value in options:
        head += struct.pack('>BHH', option, 5 * len(options) + 1 + len(data), len(value))
        data += value
    return head + b'\xff' + data


def login():
    ack = b'\x01\x74\x00\x00\x04' + b_varchar('sqlserver.py') + b'\x0f\x00\x07\xd0'
    return token(0xAD, ack) + token(0xE3, b'\x01' + b_varchar('sysBase') + b_varchar('master')) + done(0, 0)


def connect(path):
    db = sqlite3.connect(path, timeout=30, isolation_level=None, check_same_thread=False)
    db.create_function('concat', -1, lambda *values: ''.join('' if value is None else str(value) for value in values))
    return db


class Session(socketserver.BaseRequestHandler):

    def receive(self, size):
        data = b''
        while len(data) < size:
            more = self.request.recv(size - len(data))
            if not more:
                raise EOFError
            data += more
        return data

    def send(self, payload):
        size = 4096 - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)]
        for number, chunk in enumerate(chunks, 1):
            last = 1 if number == len(chunks) else 0
            self.request.sendall(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, number % 256, 0) + chunk)

    def handle(self):
        db = connect(self.server.path)
        try:
            while True:
                kind, status, data = 0, 0, b''
                while not status & 1:
                    kind, status, length = struct.unpack('>BBH', self.receive(4))
                    data += self.receive(length - 4)[4:]
                if kind == 0x12:
                    self.send(prelogin())
                elif kind == 0x10:
                    self.send(login())
                elif kind == 0x01:
                    skip = struct.unpack('<I', data[:4])[0]
                    self.send(answer(db, data[skip:].decode('utf-16-le')))
                else:
                    self.send(error('The stand-in answers SQL batches only.'))
        except (EOFError, ConnectionError):
            pass
        finally:
            db.close()


if __name__ == '__main__':
    path = sys.argv[1]
    new = not os.path.exists(path)
    db = connect(path)
    db.execute('create table if not exists _procedure (name text primary key collate nocase, params text, body text)')
    if new:
        with open(os.path.join(HERE, '..', 'db', 'sysBase.sql'), encoding='utf-8') as schema:
            for batch in re.split(r'^\s*GO\s*$', schema.read(), flags=re.M | re.I):
                list(run(db, batch))
    with open(os.path.join(HERE, '..', 'web', 'Web.config'), encoding='utf-8') as config:
        port = int(re.search(r'Data Source=[^;,"]*,(\d+)', config.read()).group(1))
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', port), Session)
    server.path = path
    print('SQL Server stand-in on 127.0.0.1:%d, database %s' % (port, path), flush=True)
    server.serve_forever()
