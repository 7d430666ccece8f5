// Stand-in for Simlink, the companion program that takes the program's AI traffic over Socket.IO.
// Sources connect to the /v1/source namespace and emit "telemetry.traffic" with a list of positions;
// the latest position of each aircraft is kept and served as JSON on GET /traffic.
// Usage: node server.js [port]   (default 5917, on 127.0.0.1)
const http = require("http");
const { Server } = require("socket.io");

const port = Number(process.argv[2] || process.env.SIMLINK_PORT || 5917);
const state = { sources: [], batches: 0, traffic: {} };

const server = http.createServer((req, res) => {
  if (req.method === "GET" && req.url === "/traffic") {
    res.writeHead(200, { "Content-Type": "application/json" });
    res.end(JSON.stringify(state));
  } else {
    res.writeHead(404);
    res.end();
  }
});

const io = new Server(server);
io.of("/v1/source").on("connection", (socket) => {
  state.sources.push(socket.handshake.auth);
  console.log(`source connected: ${JSON.stringify(socket.handshake.auth)}`);
  socket.on("telemetry.traffic", (positions) => {
    state.batches++;
    for (const p of positions || []) state.traffic[p.key] = p;
    console.log(`telemetry.traffic: ${(positions || []).map((p) => p.aircraft && p.aircraft.callsign).join(",")}`);
  });
  socket.on("disconnect", () => console.log("source disconnected"));
});

server.listen(port, "127.0.0.1", () => console.log(`Simlink stand-in on 127.0.0.1:${port}`));
