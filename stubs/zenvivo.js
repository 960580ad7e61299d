// Stand-in for the magazine's web server (zenvivo.js), which is not part of this project.
// It listens on the first port of PORTS that it can bind and answers every request
// with a small page that names the path asked for.
'use strict';
const http = require('http');

const ports = (process.env.PORTS || '80').split(',').map(Number);

function listen(i) {
  if (i >= ports.length) {
    console.error('zenvivo stand-in: no port of ' + ports.join(',') + ' is free');
    process.exit(1);
  }
  const server = http.createServer((req, res) => {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end('<!doctype html><title>ZENVIVO</title><p>ZENVIVO stand-in: ' + req.url + '</p>\n');
  });
  server.once('error', () => listen(i + 1));
  server.listen(ports[i], () => console.log('zenvivo stand-in listening on port ' + ports[i]));
}

listen(0);
