#!/usr/bin/env python3
"""Stand-in for the SPC+ server, which cannot be had here.

A WebSocket server on loopback: each binary message is a JSON report {"FILE_NAME", "DATA"} with the
report in Base64. It checks the report (a name, Base64 that decodes to JSON), keeps it as
<folder>/<FILE_NAME> and answers {"RTN_CD": "OK"}, or {"RTN_CD": "NG", "ERR_MSG": ...} with the
reason Base64-encoded twice, as the server's client reads it.

usage: spc_server.py PORT FOLDER
"""
import asyncio, base64, json, os, sys

import websockets


def check(message):
    report = json.loads(message)
    name = os.path.basename(report.get("FILE_NAME") or "")
    if not name:
        raise ValueError("FILE_NAME is missing")
    data = base64.b64decode(report.get("DATA") or "", validate=True)
    json.loads(data.decode("utf-8"))
    return name, data


async def serve(socket, *_):
    async for message in socket:
        try:
            name, data = check(message)
            with open(os.path.join(FOLDER, name), "wb") as file:
                file.write(data)
            answer = {"RTN_CD": "OK"}
        except Exception as error:
            answer = {"RTN_CD": "NG", "ERR_MSG": base64.b64encode(base64.b64encode(str(error).encode())).decode()}
        await socket.send(json.dumps(answer).encode())


async def main(port):
    async with websockets.serve(serve, "127.0.0.1", port, max_size=None):
        await asyncio.Future()


if __name__ == "__main__":
    FOLDER = sys.argv[2]
    os.makedirs(FOLDER, exist_ok=True)
    asyncio.run(main(int(sys.argv[1])))
