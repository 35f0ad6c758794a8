// Stands in for the AXD server (Node.js), which is not in this repository: it serves the screen and answers what
// the desktop window calls (health, quit, drain). Plain Node, no packages; it downloads nothing of its own.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const root = path.resolve(__dirname, '..');
const home = process.env.PD_HOME || root;
const port = Number(process.env.PD_PORT) || 5179;
// The page carries this token; quit and drain are refused without it.
const token = crypto.randomBytes(16).toString('hex');
const serverLog = path.join(home, 'logs', 'server.log');
fs.mkdirSync(path.dirname(serverLog), { recursive: true });

let closing = false;
let holds = 0;

function fail(text) {
  // AxdServerHost shows the end of PD_ERR_LOG when the server ends at once.
  try { if (process.env.PD_ERR_LOG) fs.appendFileSync(process.env.PD_ERR_LOG, text + '\r\n'); } catch { }
  console.error(text);
}

const server = http.createServer((req, res) => {
  const url = new URL(req.url, 'http://127.0.0.1');
  fs.appendFileSync(serverLog, `${new Date().toISOString()} ${req.method} ${req.url}\n`);
  const send = (code, body, type = 'application/json') => {
    res.writeHead(code, { 'Content-Type': type + '; charset=utf-8' });
    res.end(typeof body === 'string' ? body : JSON.stringify(body));
  };
  const call = `${req.method} ${url.pathname}`;
  if (call === 'GET /') {
    const page = fs.readFileSync(path.join(root, 'web', 'index.html'), 'utf8');
    return send(200, page.replace('<head>', `<head>\n<meta name="pd-token" content="${token}">`), 'text/html');
  }
  if (call === 'GET /api/health') {
    if (url.searchParams.get('hold') === '1') holds++;
    return send(200, { app: 'premium-downloader', root, closing, busy: 0, background: 0, holds });
  }
  if (call === 'POST /api/quit' || call === 'POST /api/drain') {
    if (req.headers['x-pd-token'] !== token) return send(403, { error: 'token' });
    // The stand-in takes no downloads, so there is nothing to drain.
    if (call === 'POST /api/drain') return send(200, { ok: true });
    closing = true;
    res.on('finish', () => process.exit(0));
    return send(200, { ok: true });
  }
  send(404, { error: 'not found' });
});
server.on('error', error => {
  fail(`127.0.0.1:${port} 에서 듣지 못했습니다: ${error.message}`);
  process.exit(1);
});
server.listen(port, '127.0.0.1');
