// Stand-in for the vendor's servers and MOHU's, on one HTTP port; a folder holds its data:
//   POST /sys20/get_status.php      answers <folder>/status.json
//   GET  /selvidor/<path>           serves <folder>/selvidor/<path> (selvidor.md5 and the files),
//                                   asking for the Basic credentials supp:PASSWORD_PLACEHOLDER
//   POST /oauth/access-token        hands out a new access token
//   GET  /refillables/new           answers <folder>/barcodes.json to a Bearer token it handed out
//                                   (401 once <folder>/revoke exists)
//   POST /mohu/newbarcodes.php      appends the form it receives, decoded, as a line to <folder>/forward.txt
// Every request is printed as "METHOD path". Usage: node stubs/vendor.js <port> <folder>
const http = require("http");
const fs = require("fs");
const path = require("path");
const [port, mappa] = process.argv.slice(2);
const basic = "Basic " + Buffer.from("supp:PASSWORD_PLACEHOLDER").toString("base64");
const tokenek = new Set();
http.createServer((req, res) => {
  let torzs = "";
  req.on("data", (d) => (torzs += d));
  req.on("end", () => {
    console.log(req.method + " " + req.url);
    const url = req.url.split("?")[0];
    if (url === "/sys20/get_status.php") {
      res.end(fs.readFileSync(path.join(mappa, "status.json")));
    } else if (url.startsWith("/selvidor/")) {
      const fajl = path.join(mappa, "selvidor", path.normalize("/" + url.slice("/selvidor/".length)));
      if (req.headers.authorization !== basic) {
        res.writeHead(401, { "WWW-Authenticate": 'Basic realm="selvidor"' });
        res.end();
      } else if (!fs.existsSync(fajl)) {
        res.writeHead(404);
        res.end();
      } else {
        res.end(fs.readFileSync(fajl));
      }
    } else if (url === "/oauth/access-token") {
      const token = "tok-" + Math.random().toString(36).slice(2);
      tokenek.add(token);
      res.end(JSON.stringify({ access_token: token, scope: "", token_type: "Bearer" }));
    } else if (url === "/refillables/new") {
      if (fs.existsSync(path.join(mappa, "revoke"))) tokenek.clear();
      if (!tokenek.has((req.headers.authorization || "").replace("Bearer ", ""))) {
        res.writeHead(401);
        res.end('{"error":"invalid token"}');
      } else {
        res.end(fs.readFileSync(path.join(mappa, "barcodes.json")));
      }
    } else if (url === "/mohu/newbarcodes.php") {
      const urlap = new URLSearchParams(torzs.replace(/^\uFEFF/, ""));
      fs.appendFileSync(path.join(mappa, "forward.txt"), "apikey=" + urlap.get("apikey") + "&barcodes=" + urlap.get("barcodes") + "\n");
      res.end("OK");
    } else {
      res.writeHead(404);
      res.end();
    }
  });
}).listen(Number(port), "127.0.0.1");
