// Stand-in for the brand-app ordering platform: a Socket.IO server on path /device.sock. It acks
// "login", then emits "newJobs" with the jobs read from a JSON file, prints each "confirmJobs" it
// gets as a JSON line, and answers "ping" with a pong.
// Usage: node stubs/platform.js <port> <jobs.json>
const http = require("http");
const fs = require("fs");
const { Server } = require("socket.io");
const [port, jobsfajl] = process.argv.slice(2);
const srv = http.createServer();
const io = new Server(srv, { path: "/device.sock" });
io.on("connection", (socket) => {
  socket.on("login", (payload, ack) => {
    console.log(JSON.stringify({ login: payload }));
    if (ack) ack({ success: "true" });
    socket.emit("newJobs", JSON.parse(fs.readFileSync(jobsfajl, "utf8")));
  });
  socket.on("confirmJobs", (confirms, ack) => {
    console.log(JSON.stringify({ confirmJobs: confirms }));
    if (ack) ack({ success: "true" });
  });
  socket.on("ping", (payload, ack) => { if (ack) ack({ success: "true", message: "pong" }); });
});
srv.listen(Number(port), "127.0.0.1");
