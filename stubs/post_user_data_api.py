# Stand-in for the reporting server's web API: keeps each posted record in memory under its form
# and answers with the record's new id. Usage: python3 stubs/post_user_data_api.py PORT
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

forms = {}


class Api(BaseHTTPRequestHandler):
    def do_POST(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if url.path != '/spmsv2/api/ModuleBuilder/PostUserData':
            return self.send_error(404)
        try:
            record = json.loads(body)
        except ValueError:
            record = None
        if not isinstance(record, dict):
            return self.send_error(400, 'the body must be a JSON object')
        form = parse_qs(url.query).get('formname', [''])[0]
        records = forms.setdefault(form, [])
        records.append(record)
        new_id = str(len(records)).encode()
        print(f'{form} #{len(records)}: {json.dumps(record)}', flush=True)
        self.send_response(200)
        self.send_header('Content-Length', str(len(new_id)))
        self.end_headers()
        self.wfile.write(new_id)


if __name__ == '__main__':
    HTTPServer(('127.0.0.1', int(sys.argv[1])), Api).serve_forever()
