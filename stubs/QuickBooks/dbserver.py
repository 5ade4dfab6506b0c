#!/usr/bin/env python3
"""Stand-in for the QuickBooks Database Server Manager (QBDBMgrN), part of the host program: it
listens on 127.0.0.1 at the database ports named in QBConnTool.ini (Ports=, comma separated) and
accepts connections until it is stopped.

    python3 dbserver.py bin/QBConnTool.ini
"""
import configparser
import selectors
import socket
import sys

config = configparser.ConfigParser()
config.read(sys.argv[1])
ports = [int(p) for p in config["DBServer"]["Ports"].split(",")]
selector = selectors.DefaultSelector()
for port in ports:
    selector.register(socket.create_server(("127.0.0.1", port)), selectors.EVENT_READ)
print("QuickBooks database server stand-in listening on", ports, flush=True)
while True:
    for key, _ in selector.select():
        connection, _ = key.fileobj.accept()
        connection.close()
