#!/usr/bin/env python3
"""Stand-in for the event collection service that the usage app posts to (Usage.PostEvent).

The real service can't be had here. This one listens on 127.0.0.1 at the port given on its
command line and takes POST <base>/projects/<id>/events/<collection>. A body that isn't a JSON
object gets 400; otherwise the event is recorded, with its collection, project and Authorization
value, as one JSON line on stdout or appended to the file named as the second argument, and the
answer is 201 with a short JSON body.

    python3 stubs/event_collection_service.py PORT [EVENTS_FILE]
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

EVENT_PATH = re.compile(r'^.*/projects/(?P<project>[^/]+)/events/(?P<collection>[^/?]+)$')


class EventHandler(BaseHTTPRequestHandler):
    events_file = None

    def do_POST(self):
        match = EVENT_PATH.match(self.path)
        if not match:
            return self.answer(404, {'message': 'no such resource'})
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        try:
            event = json.loads(body.decode('utf-8'))
        except ValueError:
            event = None
        if not isinstance(event, dict):
            return self.answer(400, {'message': 'the body is not a JSON object'})
        record = json.dumps({'collection': match.group('collection'), 'project': match.group('project'),
                             'authorization': self.headers.get('Authorization'), 'event': event})
        if self.events_file:
            with open(self.events_file, 'a', encoding='utf-8') as f:
                f.write(record + '\n')
        else:
            print(record, flush=True)
        self.answer(201, {'created': True})

    def answer(self, status, body):
        data = json.dumps(body).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        sys.stderr.write('%s\n' % (format % args))


def main():
    if len(sys.argv) < 2:
        sys.exit('usage: event_collection_service.py PORT [EVENTS_FILE]')
    EventHandler.events_file = sys.argv[2] if len(sys.argv) > 2 else None
    HTTPServer(('127.0.0.1', int(sys.argv[1])), EventHandler).serve_forever()


if __name__ == '__main__':
    main()
