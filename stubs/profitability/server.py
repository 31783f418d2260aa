#!/usr/bin/env python3
"""Stand-in for the online profitability source: serves the coin list as XML on 127.0.0.1.

Each request re-reads the market data file (tab-separated: symbol, name, algo, difficulty,
block reward, BTC price) and gives every coin the ratio of its earnings per hash,
reward * price / difficulty, to those of the first coin of the same algorithm in the file.
Usage: server.py [PORT] [MARKET_FILE]
"""
import http.server
import os
import sys
from xml.sax.saxutils import quoteattr

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8420
MARKET = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "market.tsv")


def coins_xml():
    rows = []
    with open(MARKET) as market:
        for line in market:
            if line.strip() and not line.startswith("#"):
                rows.append(line.rstrip("\n").split("\t"))
    earnings = {row[0]: float(row[4]) * float(row[5]) / float(row[3]) for row in rows}
    reference = {}
    for row in rows:
        reference.setdefault(row[2], earnings[row[0]])
    coins = ['<coin symbol=%s name=%s algo=%s difficulty="%s" btcPrice="%s" ratio="%s" />'
             % (quoteattr(row[0]), quoteattr(row[1]), quoteattr(row[2]), row[3], row[5],
                repr(earnings[row[0]] / reference[row[2]])) for row in rows]
    return "<coins>%s</coins>" % "".join(coins)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = coins_xml().encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
