# Stand-in for the hospital's SQL Server: speaks just enough TDS on 127.0.0.1:PORT for the program's
# SqlConnection and SqlDataAdapter, and runs each query on an in-memory SQLite database.
# Usage: python3 stubs/sql_server.py PORT
import re, socketserver, sqlite3, struct, sys
from datetime import datetime

SEED = """
create table phar_stock (item_code text, description text, unit text, qty_on_hand integer, unit_cost real);
insert into phar_stock values
  ('MED-0001', 'Paracetamol 500 mg', 'tablet', 1200, 0.35),
  ('MED-0002', 'Amoxicillin 500 mg', 'capsule', 640, 1.2),
  ('MED-0003', 'Normal saline 1 L', 'bottle', 85, 45.5);
create view usp_Phar_StockInventory as select * from phar_stock;
"""
INTN, FLTN, NVARCHAR = 0x26, 0x6D, 0xE7
# PRELOGIN answer: options VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off), then their data
PRELOGIN = struct.pack('>BHHBHHBHHBHHB', 0, 21, 6, 1, 27, 1, 2, 28, 1, 4, 29, 1, 0xFF) + b'\x10\x00\x00\x00\x00\x00\x02\x00\x00'


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16le')


def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body


def done(status, count=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


def column_type(values):
    values = [v for v in values if v is not None]
    if all(type(v) is int for v in values):
        return INTN
    return FLTN if all(type(v) in (int, float) for v in values) else NVARCHAR


def value(kind, v):
    if kind == NVARCHAR:
        if v is None:
            return b'\xff\xff'
        data = str(v).encode('utf-16le')
        return struct.pack('<H', len(data)) + data
    if v is None:
        return b'\x00'
    return b'\x08' + struct.pack('<q' if kind == INTN else '<d', v)


def result(db, query):
    query = re.sub(r'^\s*exec\s+(\w+).*', r'select * from \1', query, flags=re.I | re.S)
    try:
        cursor = db.execute(query)
        rows = cursor.fetchall()
    except sqlite3.Error as error:
        message = str(error).encode('utf-16le')
        body = struct.pack('<iBBH', 50000, 1, 16, len(message) // 2) + message + b_varchar('stand-in') + b'\x00' + struct.pack('<i', 1)
        return token(0xAA, body) + done(0x02)
    kinds = [column_type([row[i] for row in rows]) for i in range(len(cursor.description))]
    out = struct.pack('<BH', 0x81, len(kinds))
    for kind, column in zip(kinds, cursor.description):
        info = struct.pack('<BH', kind, 8000) + b'\x09\x04\xd0\x00\x34' if kind == NVARCHAR else bytes([kind, 8])
        out += struct.pack('<IH', 0, 1) + info + b_varchar(column[0])
    for row in rows:
        out += b'\xd1' + b''.join(value(kind, v) for kind, v in zip(kinds, row))
    return out + done(0x10, len(rows))


class Session(socketserver.StreamRequestHandler):
    def send(self, data):
        for start in range(0, max(len(data), 1), 4088):
            chunk = data[start:start + 4088]
            last = start + 4088 >= len(data)
            self.wfile.write(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, 1, 0) + chunk)

    def handle(self):
        db = sqlite3.connect(':memory:')
        db.executescript(SEED)
        db.create_function('getdate', 0, lambda: datetime.now().isoformat(' ', 'milliseconds'))
        message = b''
        while len(header := self.rfile.read(8)) == 8:
            kind, status, length = struct.unpack('>BBH', header[:4])
            message += self.rfile.read(length - 8)
            if not status & 1:
                continue
            if kind == 0x12:  # PRELOGIN
                self.send(PRELOGIN)
            elif kind == 0x10:  # LOGIN7
                self.send(token(0xAD, b'\x01\x74\x00\x00\x04' + b_varchar('stand-in') + b'\x10\x00\x00\x00') + done(0))
            elif kind == 0x01:  # SQL batch: ALL_HEADERS, then the query
                headers_length = struct.unpack('<I', message[:4])[0]
                self.send(result(db, message[headers_length:].decode('utf-16le')))
            message = b''


if __name__ == '__main__':
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Session).serve_forever()
