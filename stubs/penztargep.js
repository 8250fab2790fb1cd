// Stand-in for the fiscal cash register's HTTP interface: POST /Request with "Command=<cmd>"
// (TAB-separated fields; a batch joins commands with %01%01). It answers every command with
// ErrorCode F000, gives a new ReceiptNo to each opened receipt (ofr, also as first command of a
// batch) and an ApNum to rd, and appends each body it receives as a line to a file.
// Usage: node stubs/penztargep.js <port> <file>
const http = require("http");
const fs = require("fs");
const [port, fajl] = process.argv.slice(2);
let nyugta = 0;
http.createServer((req, res) => {
  let torzs = "";
  req.setEncoding("utf8");
  req.on("data", (d) => (torzs += d));
  req.on("end", () => {
    torzs = torzs.replace(/^\uFEFF/, "");
    fs.appendFileSync(fajl, torzs + "\n");
    const parancs = torzs.replace(/^Command=/, "").split("\t")[0];
    let adat = "";
    if (parancs === "ofr") {
      nyugta++;
      adat = "<Data><RequestLine1><ReceiptNo>2026/000-" + String(nyugta).padStart(6, "0") + "</ReceiptNo></RequestLine1></Data>";
    } else if (parancs === "rd") {
      adat = "<Data><RequestLine1><ApNum>A" + String(nyugta).padStart(8, "0") + "</ApNum></RequestLine1></Data>";
    }
    res.writeHead(200, { "Content-Type": "text/xml" });
    res.end("<Response><ErrorCode>F000</ErrorCode>" + adat + "</Response>");
  });
}).listen(Number(port), "127.0.0.1");
