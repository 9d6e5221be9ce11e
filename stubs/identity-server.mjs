#!/usr/bin/env node
// Stand-in for the identity service that tells DrabeNor who an agent token belongs to.
//   node identity-server.mjs <identities.json> [port]
// Listens on 127.0.0.1 (port 0 or none: any free port) and prints its address on the first line.
// identities.json maps each token to its identity in camelCase; the file is read again on every
// request, so a test can change an identity while the server runs. A request's
// "Authorization: Bearer <token>" gets 200 with that identity, or 401 when the token is unknown
// or missing.
import fs from "node:fs";
import http from "node:http";

const [file, port = "0"] = process.argv.slice(2);
if (!file) {
  process.stderr.write("usage: node identity-server.mjs <identities.json> [port]\n");
  process.exit(2);
}

const server = http.createServer((request, response) => {
  const token = /^Bearer (.+)$/.exec(request.headers.authorization ?? "")?.[1];
  let identity;
  try { identity = token ? JSON.parse(fs.readFileSync(file, "utf8"))[token] : undefined; }
  catch (error) {
    response.writeHead(500, { "content-type": "application/json" });
    response.end(JSON.stringify({ error: error.message }));
    return;
  }
  response.writeHead(identity ? 200 : 401, { "content-type": "application/json; charset=utf-8" });
  response.end(JSON.stringify(identity ?? { error: "unknown or missing token" }));
});

server.listen(Number(port), "127.0.0.1", () => {
  process.stdout.write(`http://127.0.0.1:${server.address().port}/\n`);
});
