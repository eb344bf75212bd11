// A plain stand-in for the workbook engine, which this repository does not hold: it answers
// GET /api/health with 200 and every other path with a small page. No workbook, licence or data.
const http = require('http');

http.createServer((req, res) => {
    if (req.method === 'GET' && req.url === '/api/health') {
        res.writeHead(200, { 'Content-Type': 'application/json' });
        res.end('{"ok":true}');
        return;
    }
    res.writeHead(200, { 'Content-Type': 'text/html' });
    res.end('<!doctype html><title>Workbook engine stand-in</title><p>The workbook engine stand-in is running.</p>');
}).listen(Number(process.env.PORT), process.env.HOST);
