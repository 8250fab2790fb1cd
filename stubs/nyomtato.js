// Stand-in for a network receipt/kitchen printer (ESC/POS over TCP): listens on 127.0.0.1 and
// appends every byte it receives to a file. Usage: node stubs/nyomtato.js <port> <file>
const net = require("net");
const fs = require("fs");
const [port, fajl] = process.argv.slice(2);
net.createServer((socket) => {
  socket.on("data", (adat) => fs.appendFileSync(fajl, adat));
}).listen(Number(port), "127.0.0.1");
