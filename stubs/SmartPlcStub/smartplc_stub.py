#!/usr/bin/env python3
"""smartplc_stub.py - a stand-in for the smartPLC at the other end of the serial link (not the real device).

It answers the frames of ElnoNex's DFC (the request/answer layouts are those of DFQ.cs, DFA.cs and PLCData.cs)
from its own state (the memory written by FC8, else zeros; it does not run the program):
  FC0  firmware version string        FC1  scan count (one per 10 ms) and microseconds since start
  FC2  X, Y, M, C/T bits, CR words    FC3  counter values + C bits
  FC4  T bits, T running bits, timer values (10 ms units)
  FC5  instruction memory: program.txt of the file store, assembled into instruction words
       (word layout of ElnoNex PLC.InsCodeTo)
  FC6/7 ui16 words of X, Y, M, CR, C, T, CM, DM, TM   FC8  write a bit or a word (L: two words)
  FC9  reset: no answer, clears the non-retentive memory, assembles program.txt again
  FC10-12 read, write, delete files and list directories of the file store (a folder, also standing
       in for the smartPLC USB disk)
Every answer carries the PLC error code of the last assembly (PLCErrorCode) unless the request failed.
Requests with a bad CRC are ignored (the PC asks again). SIGUSR1 corrupts the CRC of the next FC8 answer.

Usage: smartplc_stub.py --port /tmp/ttyPLC --store DIR [--firmware v3-02-2019-01-15]
The port is one end of a pty pair:  socat -d -d pty,raw,echo=0,link=/tmp/ttyPLC pty,raw,echo=0,link=/tmp/ttyPC
and ElnoNex's settings SmartPLCSerialPort=/tmp/ttyPC, SmartPLCDiskFolder=DIR name the other end.
Each received frame and each answer is logged to stdout ("RX FC.." / "TX FC.. EC..").
"""
import argparse, os, re, select, signal, struct, sys, termios, time, tty

# ---------------------------------------------------------------- constants (ElnoNex)
OPTYPE = {'#': 1, 'C': 2, 'M': 3, 'T': 4, 'X': 5, 'Y': 6, 'CM': 7, 'CR': 8, 'DM': 9, 'TM': 10}
N, C, M, T, X, Y, CM, CR, DM, TM = 1, 2, 3, 4, 5, 6, 7, 8, 9, 10
INS = {n: i + 1 for i, n in enumerate(
    "LD OR ADD ANB AND ANF ANL ANP CMP CNT DEC DIV END INC JOG LDA LDB LDF LDP MOV MPP MPS MRD MUL ORB ORF ORL "
    "ORP OUB OUT PLS RES SET STA SUB TMH TMI TMR TMS ANFB ANPB DIFD DIFU KEEP LDFB LDPB ORFB ORPB".split())}
ZERO_OPS = {'ANL', 'ORL', 'MPS', 'MRD', 'MPP', 'END'}
TIMERS = {'TMR', 'TMH', 'TMS'}
TIMER_OPTYPE = {TM: 1, DM: 2, CM: 3}
# PLCErrorCode
OK, ASM_END_IS_MISSING, ASM_INVALID_INSTRUCTION, ASM_INVALID_OPERAND, ASM_NO_PROGRAM, ASM_PROGRAM_OVER_MEMORY = 0, 1, 3, 4, 10, 11
# DataFrameErrorCode
EC_FILE_NOT_FOUND, EC_FILE_CREATE_FAILED, EC_FILE_BAD_ID, EC_FILE_IO_ERROR, EC_INVALID_REQUEST_DATA = 0xC5, 0xC6, 0xC7, 0xC8, 0xFF
CLOSE = 0x8000
DT_UNKNOWN, DT_FILE, DT_DIR = 0, 1, 2
INS_MEM_SIZE = 6000
# ui16 array sizes: X Y M CR as 16-bit words of address/100, C and T values, CM DM TM (TM 900.. at 100..)
SIZES = {X: 3, Y: 3, M: 50, CR: 10, C: 100, T: 100, CM: 10, DM: 2000, TM: 148}
BIT_WORDS = 7


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


# ---------------------------------------------------------------- program.txt -> instruction words
OPERAND_RE = re.compile(r'^(#|CM|CR|DM|TM|C|M|T|X|Y)([+-]?\d+)(L?)$', re.I)


class AsmError(Exception):
    def __init__(self, code):
        self.code = code


def operand(tok):
    m = OPERAND_RE.match(tok)
    if not m:
        raise AsmError(ASM_INVALID_OPERAND)
    t, v = OPTYPE[m.group(1).upper()], int(m.group(2))
    return t, v, bool(m.group(3)) or v < 0 or v > 0xFFFF


def encode(name, ops):
    code = INS[name]
    if name in ZERO_OPS:
        if ops:
            raise AsmError(ASM_INVALID_OPERAND)
        return [code]
    o = [operand(tok) for tok in ops]
    if name == 'PLS':
        if len(o) != 2 or o[0][0] != N or o[1][0] != Y:
            raise AsmError(ASM_INVALID_OPERAND)
        return [code | (o[0][1] & 0xFF) << 8 | (o[1][1] & 0xFFFF) << 16]
    if name in TIMERS or name == 'TMI':
        if len(o) != 2 or o[0][0] != N:
            raise AsmError(ASM_INVALID_OPERAND)
        n, (t, v, _l) = o[0][1], o[1]
        if t == N and name != 'TMI':
            return [code | 0x40 | (n & 0xFF) << 8 | (v & 0xFFFF) << 16]
        if t not in TIMER_OPTYPE:
            raise AsmError(ASM_INVALID_OPERAND)
        return [code | (n & 0xFF) << 8 | (v & 0x3FFF) << 16 | TIMER_OPTYPE[t] << 30]
    if name == 'CNT':
        if len(o) != 3 or o[0][0] != N:
            raise AsmError(ASM_INVALID_OPERAND)
        a, b = o[1], o[2]
        return [code | 0x80 | a[0] << 8 | b[0] << 12 | (o[0][1] & 0xFFFF) << 16, (a[1] & 0xFFFF) | (b[1] & 0xFFFF) << 16]
    if name == 'MOV':
        if len(o) != 2 or o[1][0] == N:
            raise AsmError(ASM_INVALID_OPERAND)
        s, d = o
        w0 = code | 0x80 | s[0] << 8 | d[0] << 12 | (d[1] & 0xFFFF) << 16 | (0x40 if d[2] else 0)
        w1 = s[1] & 0xFFFFFFFF if s[0] == N else (s[1] & 0xFFFF) | (1 << 16 if s[2] else 0)
        return [w0, w1]
    if len(o) != 1:
        raise AsmError(ASM_INVALID_OPERAND)
    t, v, l = o[0]
    if t == N and l:
        return [code | 0x40 | 0x80 | N << 8, v & 0xFFFFFFFF]
    return [code | t << 8 | (v & 0xFFFF) << 16 | (0x40 if l else 0)]


def assemble(text):
    """-> (error code, instruction words)"""
    words = []
    for line in text.splitlines():
        line = line.split('//', 1)[0].strip()
        if not line:
            continue
        toks = line.split()
        name = toks[0].upper()
        if name not in INS:
            return ASM_INVALID_INSTRUCTION, []
        try:
            words += encode(name, toks[1:])
        except AsmError as e:
            return e.code, []
        if len(words) > INS_MEM_SIZE:
            return ASM_PROGRAM_OVER_MEMORY, []
        if name == 'END':
            return OK, words
    return (ASM_END_IS_MISSING if words else ASM_NO_PROGRAM), []


# ---------------------------------------------------------------- the PLC
class Plc:
    def __init__(self, store, firmware):
        self.store = os.path.abspath(store)
        self.firmware = firmware.encode('ascii')
        self.dm = [0] * SIZES[DM]          # FRAM: kept over a reset
        self.cm = [0] * SIZES[CM]
        self.handles = {}
        self.next_id = 1
        self.reset()

    def reset(self):
        self.start = time.monotonic()
        self.words = {X: [0] * 3, Y: [0] * 3, M: [0] * 50, CR: [0] * 10, TM: [0] * SIZES[TM], C: [0] * SIZES[C]}
        self.cbits, self.tbits = [0] * BIT_WORDS, [0] * BIT_WORDS
        self.tval = [0] * SIZES[T]
        self.handles.clear()
        try:
            with open(os.path.join(self.store, 'program.txt'), 'rb') as f:
                text = f.read().decode('utf-8-sig', 'replace')
            self.error, words = assemble(text)
        except OSError:
            self.error, words = ASM_NO_PROGRAM, []
        self.mem = words + [0] * (INS_MEM_SIZE - len(words))

    # --- memory
    def word_array(self, t):
        return {DM: self.dm, CM: self.cm}.get(t) or self.words.get(t)

    def get_word(self, t, idx):
        if t == T:
            return min(self.tval[idx], 0xFFFF)
        return self.word_array(t)[idx]

    def set_word(self, t, idx, v):
        self.word_array(t)[idx] = v & 0xFFFF

    def get_bit(self, t, addr):
        if t in (X, Y, M, CR) and addr % 100 < 16 and addr // 100 < SIZES[t]:
            return bool(self.words[t][addr // 100] >> (addr % 100) & 1)
        return False

    def set_bit(self, t, addr, on):
        if t not in (X, Y, M, CR) or addr % 100 > 15 or addr // 100 >= SIZES[t]:
            return
        arr, idx, bit = self.words[t], addr // 100, addr % 100
        arr[idx] = arr[idx] | 1 << bit if on else arr[idx] & ~(1 << bit)

    @staticmethod
    def ui16_index(t, addr):
        if t in (X, Y, M, CR):
            return addr // 100
        if t == TM and addr >= 900:
            return addr - 800
        return addr

    # --- answers
    def answer(self, fc, data):
        """-> (ec, answer data) or None for no answer"""
        le = struct.pack
        if fc == 0:
            return self.error, self.firmware
        if fc == 1:
            us = int((time.monotonic() - self.start) * 1e6)
            return self.error, le('<IQ', us // 10000, us)
        if fc == 2:
            w = self.words[X] + self.words[Y] + self.words[M] + self.cbits + self.tbits + self.words[CR]
            return self.error, le('<80H', *w)
        if fc == 3:
            return self.error, le('<107H', *(self.words[C] + self.cbits))
        if fc == 4:
            return self.error, le('<14H', *(self.tbits + [0] * BIT_WORDS)) + le('<100I', *self.tval)
        if fc == 5:
            out = b''
            for i in range(0, len(data) - 3, 4):
                a, b = struct.unpack_from('<HH', data, i)
                if a > b or b >= INS_MEM_SIZE:
                    return EC_INVALID_REQUEST_DATA, b''
                out += le('<%dI' % (b - a + 1), *self.mem[a:b + 1])
            return self.error, out
        if fc == 6:
            out = b''
            for i in range(0, len(data) - 5, 6):
                t, a, b = struct.unpack_from('<HHH', data, i)
                if t not in SIZES or a > b or b >= SIZES[t]:
                    return EC_INVALID_REQUEST_DATA, b''
                out += le('<%dH' % (b - a + 1), *[self.get_word(t, k) for k in range(a, b + 1)])
            return self.error, out
        if fc == 7:
            out = b''
            for (v,) in struct.iter_unpack('<H', data):
                t, k = v >> 12, v & 0xFFF
                if t not in SIZES or k >= SIZES[t]:
                    return EC_INVALID_REQUEST_DATA, b''
                out += le('<H', self.get_word(t, k))
            return self.error, out + le('<21H', *(self.cbits + self.tbits + [0] * BIT_WORDS))
        if fc == 8:
            if len(data) != 8:
                return EC_INVALID_REQUEST_DATA, b''
            t, l, addr, val = struct.unpack('<BBHi', data)
            if t in (Y, M, CR):
                self.set_bit(t, addr, val != 0)
                val = 255 if self.get_bit(t, addr) else 0
            elif t in (CM, DM, TM) and self.ui16_index(t, addr) + (1 if l else 0) < SIZES[t]:
                k = self.ui16_index(t, addr)
                self.set_word(t, k, val)
                if l:
                    self.set_word(t, k + 1, val >> 16)
                    val = self.get_word(t, k) | self.get_word(t, k + 1) << 16
                    val = val - (1 << 32) if val >= 1 << 31 else val
                else:
                    val = self.get_word(t, k)
            else:
                return EC_INVALID_REQUEST_DATA, b''
            return self.error, struct.pack('<BBHi', t, l, addr, val)
        if fc == 9:
            return None
        if fc in (10, 11, 12):
            return self.file_answer(fc, data)
        return EC_INVALID_REQUEST_DATA, b''

    # --- file store
    def path(self, name):
        p = os.path.normpath(os.path.join(self.store, name.lstrip('/')))
        return p if p == self.store or p.startswith(self.store + os.sep) else None

    def new_handle(self, h):
        hid = self.next_id
        self.next_id = self.next_id % 0x7FFF + 1
        self.handles[hid] = h
        return hid

    def file_answer(self, fc, data):
        le = struct.pack
        if len(data) < 2:
            return EC_INVALID_REQUEST_DATA, b''
        (idc,) = struct.unpack_from('<H', data)
        hid, close = idc & 0x7FFF, bool(idc & CLOSE)
        if hid == 0:                                     # open by name: u16 0|close, i32 size, name, 0
            if len(data) < 8:
                return EC_INVALID_REQUEST_DATA, b''
            (size,) = struct.unpack_from('<i', data, 2)
            p = self.path(data[6:].split(b'\0', 1)[0].decode('ascii', 'replace'))
            if p is None:
                return EC_FILE_NOT_FOUND, b''
            if fc == 10:
                if not os.path.isfile(p):
                    return EC_FILE_NOT_FOUND, b''
                with open(p, 'rb') as f:
                    content = f.read()
                hid = 0 if close else self.new_handle({'data': content})
                return self.error, le('<Hi', hid | (CLOSE if close else 0), len(content))
            if fc == 11:
                if size < 0:                             # delete
                    if not os.path.isfile(p):
                        return EC_FILE_CREATE_FAILED, b''
                    os.remove(p)
                    return self.error, le('<HH', CLOSE, 0)
                if os.path.isdir(p) or not os.path.isdir(os.path.dirname(p)):
                    return EC_FILE_CREATE_FAILED, b''
                hid = self.new_handle({'path': p, 'size': size, 'data': bytearray(), 'block': 0})
                if close:
                    return self.close_write(hid)
                return self.error, le('<HH', hid, 0)
            if not os.path.isdir(p):
                return EC_FILE_NOT_FOUND, b''
            items = sorted(os.listdir(p))
            entries = [(DT_DIR if os.path.isdir(os.path.join(p, n)) else DT_FILE, n) for n in items]
            hid = 0 if close else self.new_handle({'entries': entries})
            return self.error, le('<H', hid | (CLOSE if close else 0))

        h = self.handles.get(hid)
        if fc == 10:                                     # u16 id|close, i32 from, u16 length
            if h is None or 'entries' in h or 'path' in h or len(data) != 8:
                return EC_FILE_BAD_ID, b''
            frm, n = struct.unpack_from('<iH', data, 2)
            chunk = h['data'][frm:frm + n]
            if close:
                del self.handles[hid]
            return self.error, le('<Hi', idc, frm) + chunk
        if fc == 11:                                     # u16 id|close, u16 block, data
            if h is None or 'path' not in h or len(data) < 4:
                return EC_FILE_BAD_ID, b''
            (block,) = struct.unpack_from('<H', data, 2)
            if block != h['block'] + 1 or len(h['data']) + len(data) - 4 > h['size']:
                del self.handles[hid]
                return EC_FILE_IO_ERROR, b''
            h['block'] = block
            h['data'] += data[4:]
            if close:
                ec, _ = self.close_write(hid)
                if ec != self.error:
                    return ec, b''
            return self.error, le('<HH', idc, block)
        if h is None or 'entries' not in h:              # fc 12: u16 id|close, u8 type
            return EC_FILE_BAD_ID, b''
        want = data[2] if len(data) > 2 else DT_UNKNOWN
        while h['entries'] and want != DT_UNKNOWN and h['entries'][0][0] != want:
            h['entries'].pop(0)
        if close or not h['entries']:
            del self.handles[hid]
            return self.error, le('<H', hid | CLOSE)
        t, name = h['entries'].pop(0)
        return self.error, le('<HB', hid, t) + name.encode('ascii', 'replace') + b'\0'

    def close_write(self, hid):
        h = self.handles.pop(hid)
        if len(h['data']) != h['size']:
            return EC_FILE_IO_ERROR, b''
        tmp = h['path'] + '.tmp'
        with open(tmp, 'wb') as f:
            f.write(h['data'])
        os.replace(tmp, h['path'])
        return self.error, struct.pack('<HH', hid | CLOSE, h['block'])


# ---------------------------------------------------------------- serial link
def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument('--port', required=True)
    ap.add_argument('--store', required=True)
    ap.add_argument('--firmware', default='v3-02-2019-01-15')
    args = ap.parse_args()

    plc = Plc(args.store, args.firmware)
    fd = os.open(args.port, os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    termios.tcflush(fd, termios.TCIOFLUSH)
    corrupt = [False]
    signal.signal(signal.SIGUSR1, lambda *_: corrupt.__setitem__(0, True))
    print('stub ready: port %s, store %s, firmware %s, program error %d' % (args.port, plc.store, args.firmware, plc.error), flush=True)

    buf = b''
    parent = os.getppid()
    while os.getppid() == parent:                        # ends with the process that started it
        try:
            r, _, _ = select.select([fd], [], [], 0.005)
        except InterruptedError:
            continue
        if not r:
            continue
        try:
            buf += os.read(fd, 1024)
        except OSError:
            time.sleep(0.05)                             # no process at the other end
            continue
        while True:
            i = buf.find(b'\xff\x99')
            if i < 0:
                buf = buf[-1:] if buf.endswith(b'\xff') else b''
                break
            buf = buf[i:]
            if len(buf) < 3:
                break
            bc = buf[2]
            if bc < 6:
                buf = buf[2:]
                continue
            if len(buf) < bc:
                break
            frame, fc = buf[:bc], buf[3]
            if crc16(frame) != 0:
                print('RX bad CRC', flush=True)
                buf = buf[2:]
                continue
            buf = buf[bc:]
            print('RX FC%d %s' % (fc, frame[4:-2].hex()), flush=True)
            ans = plc.answer(fc, frame[4:-2])
            if ans is None:                              # FC9: restart without an answer
                time.sleep(0.5)
                termios.tcflush(fd, termios.TCIFLUSH)
                plc.reset()
                buf = b''
                print('reset: program error %d' % plc.error, flush=True)
                break
            ec, data = ans
            out = b'\xff\x99' + struct.pack('<HBB', 8 + len(data), fc, ec) + data
            crc = crc16(out)
            if corrupt[0] and fc == 8:
                crc ^= 0x5555
                corrupt[0] = False
            os.write(fd, out + struct.pack('<H', crc))
            print('TX FC%d EC%d %d bytes%s' % (fc, ec, len(out) + 2, ' (bad CRC)' if crc16(out) != crc else ''), flush=True)


if __name__ == '__main__':
    main()
