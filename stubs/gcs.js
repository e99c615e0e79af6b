// Stand-in for the Google Cloud Storage JSON API, for local runs and tests only: the resumable upload and the
// object delete as Google.Cloud.Storage.V1's StorageClient makes them, plus a public GET /{bucket}/{object} that
// serves the stored bytes. Objects live in memory. Start: node stubs/gcs.js (listens on 127.0.0.1:4443).
const http = require('http');
const zlib = require('zlib');

const objects = new Map();
const sessions = new Map();
let nextSession = 1;

function send(res, status, body, headers = {}) {
  res.writeHead(status, { 'Content-Type': 'application/json', ...headers });
  res.end(body === undefined ? '' : JSON.stringify(body));
}

function handle(req, res, body) {
  const url = new URL(req.url, `http://${req.headers.host}`);
  let match;
  if (req.method === 'POST' && (match = url.pathname.match(/^\/upload\/storage\/v1\/b\/([^/]+)\/o$/))) {
    const meta = body.length ? JSON.parse(body) : {};
    const id = String(nextSession++);
    sessions.set(id, { bucket: match[1], name: meta.name || url.searchParams.get('name'), contentType: meta.contentType || req.headers['x-upload-content-type'], chunks: [] });
    return send(res, 200, undefined, { Location: `http://${req.headers.host}/upload/storage/v1/b/${match[1]}/o?uploadType=resumable&upload_id=${id}` });
  }
  const session = sessions.get(url.searchParams.get('upload_id'));
  if (req.method === 'PUT' && session) {
    session.chunks.push(body);
    const range = (req.headers['content-range'] || '').match(/bytes (\d+)-(\d+)\/(\d+|\*)/);
    if (range && range[3] !== '*' && Number(range[2]) + 1 < Number(range[3])) {
      return send(res, 308, undefined, { Range: `bytes=0-${range[2]}` });
    }
    sessions.delete(url.searchParams.get('upload_id'));
    const data = Buffer.concat(session.chunks);
    objects.set(`${session.bucket}/${session.name}`, { data, contentType: session.contentType || 'application/octet-stream' });
    return send(res, 200, { kind: 'storage#object', bucket: session.bucket, name: session.name, size: String(data.length), contentType: session.contentType });
  }
  if (req.method === 'DELETE' && (match = url.pathname.match(/^\/storage\/v1\/b\/([^/]+)\/o\/(.+)$/))) {
    return objects.delete(`${match[1]}/${decodeURIComponent(match[2])}`)
      ? send(res, 204)
      : send(res, 404, { error: { code: 404, message: 'No such object' } });
  }
  const stored = req.method === 'GET' && objects.get(decodeURIComponent(url.pathname.slice(1)));
  if (stored) {
    res.writeHead(200, { 'Content-Type': stored.contentType, 'Content-Length': stored.data.length });
    return res.end(stored.data);
  }
  send(res, 404, { error: { code: 404, message: 'Not found' } });
}

http.createServer((req, res) => {
  const chunks = [];
  req.on('data', (chunk) => chunks.push(chunk));
  req.on('end', () => {
    const body = Buffer.concat(chunks);
    handle(req, res, req.headers['content-encoding'] === 'gzip' ? zlib.gunzipSync(body) : body);
  });
}).listen(Number(process.env.PORT || 4443), '127.0.0.1');
