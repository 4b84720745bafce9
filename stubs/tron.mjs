// Stand-in for the TRON network API (TronGrid's v1 form), which can't be reached here. A small HTTP server
// on 127.0.0.1 serving GET /v1/accounts/{address}/transactions/trc20 from a transfers file (a JSON array of
// TRC-20 transfers in TronGrid's shape) that only a test writes; with no file every invoice stays unpaid.
// Usage: node stubs/tron.mjs <transfers.json>. It prints the port it listens on.
import fs from 'node:fs';
import http from 'node:http';

const file = process.argv[2];
const server = http.createServer((request, response) => {
  const url = new URL(request.url, 'http://127.0.0.1');
  const match = /^\/v1\/accounts\/([^/]+)\/transactions\/trc20$/.exec(url.pathname);
  if (request.method !== 'GET' || !match) { response.writeHead(404).end(); return; }
  const query = url.searchParams;
  const transfers = fs.existsSync(file) ? JSON.parse(fs.readFileSync(file, 'utf8')) : [];
  const data = transfers.filter(transfer =>
    (query.get('only_to') !== 'true' || transfer.to === match[1]) &&
    (query.get('only_confirmed') !== 'true' || transfer.confirmed !== false) &&
    (!query.has('contract_address') || transfer.token_info?.address === query.get('contract_address')) &&
    transfer.block_timestamp >= Number(query.get('min_timestamp') ?? 0) &&
    transfer.block_timestamp <= Number(query.get('max_timestamp') ?? Infinity))
    .slice(0, Number(query.get('limit') ?? 20));
  response.writeHead(200, { 'content-type': 'application/json' });
  response.end(JSON.stringify({ data, success: true, meta: { at: Date.now(), page_size: data.length } }));
});
server.listen(0, '127.0.0.1', () => console.log(server.address().port));
process.stdin.on('end', () => process.exit(0)).resume();
