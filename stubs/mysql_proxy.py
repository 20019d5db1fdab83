# Part of the MySQL stand-in. MariaDB (Debian's server) reserves the word OFFSET, which MySQL
# does not, and the program's SQL names its Offset columns without quotes. This proxy listens on
# <address>:3306 and passes everything to the MariaDB socket, quoting OFFSET outside string
# literals in each command's text, so the program's SQL runs as it is.
# MySql.Data cannot log in through a third password of one account (MariaDB asks again for each
# one), so at login the proxy checks the client's answer against the passwords of accounts.sql
# and, where another than the first was used, answers for the first one.
# Usage: python mysql_proxy.py <address> <mariadb socket>
import asyncio, hashlib, os, re, sys

WORD = re.compile(r"(?<![\w`$])offset(?![\w`$])", re.IGNORECASE)
QUOTES = "'\"`"


def quote_offset(sql):
    out, i, start = [], 0, 0
    while i < len(sql):
        ch = sql[i]
        if ch in QUOTES:
            out.append(WORD.sub("`Offset`", sql[start:i]))
            j = i + 1
            while j < len(sql):
                if sql[j] == "\\" and ch != "`":
                    j += 2
                    continue
                if sql[j] == ch:
                    if j + 1 < len(sql) and sql[j + 1] == ch:
                        j += 2
                        continue
                    break
                j += 1
            out.append(sql[i:j + 1])
            i = start = j + 1
            continue
        i += 1
    out.append(WORD.sub("`Offset`", sql[start:]))
    return "".join(out)


def read_passwords():
    accounts = {}
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "accounts.sql")) as f:
        for line in f:
            m = re.match(r"CREATE OR REPLACE USER '([^']*)'@'%' (.*)", line)
            if m:
                accounts[m.group(1)] = re.findall(r"(?:PASSWORD\(|BY )'([^']*)'", m.group(2))
    return accounts


PASSWORDS = read_passwords()


def native_answer(password, scramble):
    first = hashlib.sha1(password.encode()).digest()
    second = hashlib.sha1(scramble + hashlib.sha1(first).digest()).digest()
    return bytes(a ^ b for a, b in zip(first, second))


def server_scramble(payload):
    end = payload.index(b"\0", 1)
    part1 = payload[end + 5:end + 13]
    part2 = payload[end + 13 + 1 + 2 + 1 + 2 + 2 + 1 + 10:][:12]
    return part1 + part2


def login(payload, scramble):
    """The handshake response with its password answer moved to the account's first password."""
    end = payload.index(b"\0", 32)
    user = payload[32:end].decode("utf-8", "replace")
    start = end + 2
    if payload[end + 1] != 20 or user not in PASSWORDS:
        return payload
    answer = payload[start:start + 20]
    for password in PASSWORDS[user][1:]:
        if native_answer(password, scramble) == answer:
            return payload[:start] + native_answer(PASSWORDS[user][0], scramble) + payload[start + 20:]
    return payload


async def client_to_server(reader, writer, scramble):
    while True:
        header = await reader.readexactly(4)
        length = int.from_bytes(header[:3], "little")
        payload = await reader.readexactly(length)
        # Commands start a sequence (id 0); COM_QUERY is 0x03 and COM_STMT_PREPARE 0x16.
        if header[3] == 1 and scramble:
            payload = login(payload, scramble)
            scramble = None
        elif header[3] == 0 and length < 0xFFFFFF and payload[:1] in (b"\x03", b"\x16"):
            text = payload[1:].decode("utf-8", "surrogateescape")
            payload = payload[:1] + quote_offset(text).encode("utf-8", "surrogateescape")
            header = len(payload).to_bytes(3, "little") + header[3:]
        writer.write(header + payload)
        await writer.drain()


async def server_to_client(reader, writer):
    while True:
        data = await reader.read(65536)
        if not data:
            break
        writer.write(data)
        await writer.drain()


async def handle(client_reader, client_writer):
    server_reader, server_writer = await asyncio.open_unix_connection(sys.argv[2])
    header = await server_reader.readexactly(4)
    greeting = await server_reader.readexactly(int.from_bytes(header[:3], "little"))
    client_writer.write(header + greeting)
    tasks = [asyncio.ensure_future(client_to_server(client_reader, server_writer, server_scramble(greeting))),
             asyncio.ensure_future(server_to_client(server_reader, client_writer))]
    try:
        await asyncio.wait(tasks, return_when=asyncio.FIRST_COMPLETED)
    finally:
        for t in tasks:
            t.cancel()
        client_writer.close()
        server_writer.close()


async def main():
    server = await asyncio.start_server(handle, sys.argv[1], 3306)
    async with server:
        await server.serve_forever()


if __name__ == "__main__":
    asyncio.run(main())
