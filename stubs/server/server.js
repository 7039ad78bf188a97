// Stand-in for the deployment server (api.<domain>) that the DeploymentClient service talks to.
// It serves, as ../../shared/PROJECT.md's shared choices fix them:
// - pairing (POST /pair) and tokens (GET /token), keys checked with SaltSecretWithTime;
// - the built programs (dpc//version, dpc//download, dpc//updater/download, dpch/download/,
//   localnugetserver/download/, chocolatey/download/) from <data>/files;
// - NuGet v2 feeds per source over <data>/feeds/<sourceUid>/*.nupkg behind the authenticated
//   URL form feed(s)/<sourceUid>/<computerUID>/<key>/, and PUT uploads into them;
// - Socket.IO: the state events on a connection whose token and domainKey check out, a record of
//   every event a client emits, package state kept from the clients' packageChange reports;
// - the operator interface: POST /emit {"event","data"} and GET /received.
// It starts from <data>/state.json: {"sources": [...], "computers": {"<computerUID>":
// {"packages": [...], "groupPackages": [...], "applications": [...]}}}; state lives in memory.
// Usage: node server.js <port> <data folder>
const http = require('http');
const fs = require('fs');
const path = require('path');
const zlib = require('zlib');
const crypto = require('crypto');
const { Server } = require('socket.io');

const port = Number(process.argv[2] || 8080);
const dataDir = path.resolve(process.argv[3] || '.');
const state = JSON.parse(fs.readFileSync(path.join(dataDir, 'state.json'), 'utf8'));
state.computers = state.computers || {};
const feedsDir = path.join(dataDir, 'feeds');
const filesDir = path.join(dataDir, 'files');

const domainKey = crypto.randomBytes(32).toString('hex');
const paired = {};          // computerUID -> { authKey, computerName }
const tokens = {};          // token -> computerUID
const received = [];        // what clients emitted
const downloadCounts = {};  // "id/version" (lower case) -> count

const repoAuthKeyChangeInSeconds = 120;
const socketAuthKeyChangeInSeconds = 120;

function saltSecretWithTime(secret, seconds, windowsBack = 0) {
  const window = Math.floor(Date.now() / 1000 / seconds) - windowsBack;
  return crypto.createHash('sha256').update(secret + ':' + window).digest('hex');
}

function keyIsValid(computerUID, key, seconds) {
  const computer = paired[computerUID];
  return !!computer && (key === saltSecretWithTime(computer.authKey, seconds) || key === saltSecretWithTime(computer.authKey, seconds, 1));
}

function computerState(computerUID) {
  if (!state.computers[computerUID])
    state.computers[computerUID] = { packages: [], groupPackages: [], applications: [] };
  return state.computers[computerUID];
}

// --- .nupkg reading: the root .nuspec out of the zip's central directory

function readNuspec(buf) {
  let eocd = buf.length - 22;
  while (eocd >= 0 && buf.readUInt32LE(eocd) !== 0x06054b50) eocd--;
  if (eocd < 0) return null;
  let entry = buf.readUInt32LE(eocd + 16);
  for (let i = 0; i < buf.readUInt16LE(eocd + 10); i++) {
    const method = buf.readUInt16LE(entry + 10);
    const size = buf.readUInt32LE(entry + 20);
    const nameLength = buf.readUInt16LE(entry + 28);
    const name = buf.toString('utf8', entry + 46, entry + 46 + nameLength);
    const local = buf.readUInt32LE(entry + 42);
    if (/^[^/]+\.nuspec$/i.test(name)) {
      const start = local + 30 + buf.readUInt16LE(local + 26) + buf.readUInt16LE(local + 28);
      const data = buf.subarray(start, start + size);
      return (method === 8 ? zlib.inflateRawSync(data) : data).toString('utf8');
    }
    entry += 46 + nameLength + buf.readUInt16LE(entry + 30) + buf.readUInt16LE(entry + 32);
  }
  return null;
}

function nuspecValue(nuspec, tag) {
  const match = nuspec.match(new RegExp('<' + tag + '>([^<]*)</' + tag + '>'));
  return match ? match[1].trim() : '';
}

function compareVersions(a, b) {
  const [aNumbers, aPre = ''] = a.split(/-(.*)/s);
  const [bNumbers, bPre = ''] = b.split(/-(.*)/s);
  const aParts = aNumbers.split('.').map(Number);
  const bParts = bNumbers.split('.').map(Number);
  for (let i = 0; i < Math.max(aParts.length, bParts.length); i++) {
    const diff = (aParts[i] || 0) - (bParts[i] || 0);
    if (diff) return diff;
  }
  if (aPre === bPre) return 0;
  if (!aPre) return 1;
  if (!bPre) return -1;
  return aPre < bPre ? -1 : 1;
}

// All packages of a source's feed folder, with the properties RemotePackageService and Choco read.
function feedPackages(sourceUid) {
  const dir = path.join(feedsDir, sourceUid);
  if (!fs.existsSync(dir)) return [];
  const packages = [];
  for (const file of fs.readdirSync(dir).filter(f => f.toLowerCase().endsWith('.nupkg'))) {
    const filePath = path.join(dir, file);
    const buf = fs.readFileSync(filePath);
    const nuspec = readNuspec(buf);
    if (!nuspec) continue;
    const id = nuspecValue(nuspec, 'id');
    const version = nuspecValue(nuspec, 'version');
    const dependencies = [...nuspec.matchAll(/<dependency\b[^>]*>/g)].map(d => {
      const depId = (d[0].match(/id="([^"]*)"/) || [])[1] || '';
      const depVersion = (d[0].match(/version="([^"]*)"/) || [])[1] || '';
      return depId + ':' + depVersion + ':';
    }).join('|');
    const changed = fs.statSync(filePath).mtime.toISOString();
    packages.push({
      file: filePath,
      Id: id,
      Title: id,
      Version: version,
      Dependencies: dependencies,
      DownloadCount: Object.keys(downloadCounts).filter(k => k.startsWith(id.toLowerCase() + '/')).reduce((sum, k) => sum + downloadCounts[k], 0),
      VersionDownloadCount: downloadCounts[(id + '/' + version).toLowerCase()] || 0,
      IsLatestVersion: false,
      IsAbsoluteLatestVersion: false,
      IsPrerelease: version.includes('-'),
      Published: changed,
      LastUpdated: changed,
      PackageHash: crypto.createHash('sha512').update(buf).digest('base64'),
      PackageHashAlgorithm: 'SHA512',
      PackageSize: buf.length,
    });
  }
  for (const pkg of packages) {
    const sameId = packages.filter(p => p.Id.toLowerCase() === pkg.Id.toLowerCase());
    pkg.IsAbsoluteLatestVersion = sameId.every(p => compareVersions(pkg.Version, p.Version) >= 0);
    pkg.IsLatestVersion = !pkg.IsPrerelease && sameId.filter(p => !p.IsPrerelease).every(p => compareVersions(pkg.Version, p.Version) >= 0);
  }
  return packages;
}

function findPackage(sourceUid, id, version) {
  return feedPackages(sourceUid).find(p => p.Id.toLowerCase() === id.toLowerCase() && p.Version === version);
}

function xmlEscape(text) {
  return String(text).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');
}

const namespaces = 'xmlns="http://www.w3.org/2005/Atom" xmlns:d="http://schemas.microsoft.com/ado/2007/08/dataservices" xmlns:m="http://schemas.microsoft.com/ado/2007/08/dataservices/metadata"';
const properties = ['Version', 'Dependencies', 'DownloadCount', 'VersionDownloadCount', 'IsLatestVersion', 'IsAbsoluteLatestVersion', 'IsPrerelease', 'Published', 'PackageHash', 'PackageHashAlgorithm', 'PackageSize', 'Title'];

function atomEntry(pkg, feedUrl, rootAttributes = '') {
  const self = feedUrl + "Packages(Id='" + encodeURIComponent(pkg.Id) + "',Version='" + pkg.Version + "')";
  return '<entry' + rootAttributes + '><id>' + xmlEscape(self) + '</id><title type="text">' + xmlEscape(pkg.Id) + '</title>'
    + '<updated>' + pkg.LastUpdated + '</updated>'
    + '<content type="application/zip" src="' + xmlEscape(feedUrl + 'package/' + pkg.Id + '/' + pkg.Version) + '"/>'
    + '<m:properties>' + properties.map(p => '<d:' + p + '>' + xmlEscape(pkg[p]) + '</d:' + p + '>').join('') + '</m:properties></entry>';
}

function atomFeed(packages, feedUrl, title) {
  return '<?xml version="1.0" encoding="utf-8"?><feed ' + namespaces + '><id>' + xmlEscape(feedUrl + title) + '</id>'
    + '<title type="text">' + title + '</title><updated>' + new Date().toISOString() + '</updated>'
    + packages.map(p => atomEntry(p, feedUrl)).join('') + '</feed>';
}

function odataArgument(value) {
  return (value || '').replace(/^'(.*)'$/s, '$1');
}

// --- HTTP

function send(res, status, body, type = 'text/plain') {
  res.writeHead(status, { 'Content-Type': type });
  res.end(body);
}

function sendFile(res, file) {
  if (!fs.existsSync(file)) return send(res, 404, 'Not found');
  res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': fs.statSync(file).size });
  fs.createReadStream(file).pipe(res);
}

function readBody(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', c => chunks.push(c));
    req.on('end', () => resolve(Buffer.concat(chunks)));
    req.on('error', reject);
  });
}

// ProductVersion from the version resource of a .NET .exe, as FileVersionInfo reads it.
function productVersion(file) {
  const buf = fs.readFileSync(file);
  const key = Buffer.from('ProductVersion\0', 'utf16le');
  const at = buf.lastIndexOf(key);
  if (at < 6) return '';
  const valueLength = buf.readUInt16LE(at - 4);
  const valueStart = (at + key.length + 3) & ~3;
  return buf.toString('utf16le', valueStart, valueStart + valueLength * 2).replace(/\0+$/, '');
}

const downloads = {
  '/dpc/download': 'DeploymentClient.exe',
  '/dpc/updater/download': 'UpdateHelper.exe',
  '/dpch/download': 'DeploymentClientHelper.exe',
  '/localnugetserver/download': 'LocalNugetServer.exe',
  '/chocolatey/download': 'chocolatey.1.4.0.nupkg',
};

async function feed(req, res, url, [, base, sourceUid, computerUID, key, rest]) {
  if (!state.sources.some(s => s.uid === sourceUid) || !keyIsValid(computerUID, key, repoAuthKeyChangeInSeconds))
    return send(res, 401, 'Unauthorized');
  const feedUrl = 'http://' + req.headers.host + '/' + base + '/' + sourceUid + '/' + computerUID + '/' + key + '/';
  rest = decodeURIComponent(rest);

  if (req.method === 'PUT' && rest === '') {
    let body = await readBody(req);
    // A multipart form (what NugetUploader sends) carries the .nupkg as its one part.
    const boundary = ((req.headers['content-type'] || '').match(/boundary="?([^";]+)/) || [])[1];
    if (boundary) body = body.subarray(body.indexOf('\r\n\r\n') + 4, body.lastIndexOf('\r\n--' + boundary + '--'));
    const nuspec = readNuspec(body);
    if (!nuspec) return send(res, 400, 'Not a .nupkg');
    fs.mkdirSync(path.join(feedsDir, sourceUid), { recursive: true });
    fs.writeFileSync(path.join(feedsDir, sourceUid, nuspecValue(nuspec, 'id') + '.' + nuspecValue(nuspec, 'version') + '.nupkg'), body);
    return send(res, 201, 'Created');
  }

  let match;
  if ((match = rest.match(/^Packages\(Id='([^']*)',Version='([^']*)'\)$/))) {
    const pkg = findPackage(sourceUid, match[1], match[2]);
    if (!pkg) return send(res, 404, 'Not found');
    if ((req.headers.accept || '').includes('application/json'))
      return send(res, 200, JSON.stringify({ d: Object.fromEntries(['Id', ...properties, 'LastUpdated'].map(p => [p, pkg[p]])) }), 'application/json');
    return send(res, 200, '<?xml version="1.0" encoding="utf-8"?>' + atomEntry(pkg, feedUrl, ' ' + namespaces), 'application/atom+xml');
  }
  if (rest === 'Search()') {
    const term = odataArgument(url.searchParams.get('searchTerm')).toLowerCase();
    let found = feedPackages(sourceUid).filter(p => p.Id.toLowerCase().includes(term));
    if (url.searchParams.get('includePrerelease') !== 'true') found = found.filter(p => !p.IsPrerelease);
    const filter = url.searchParams.get('$filter');
    if (filter) found = found.filter(p => p[filter] === true);
    const skip = Number(url.searchParams.get('$skip') || 0);
    const top = url.searchParams.has('$top') ? Number(url.searchParams.get('$top')) : found.length;
    return send(res, 200, atomFeed(found.slice(skip, skip + top), feedUrl, 'Search'), 'application/atom+xml');
  }
  if (rest === 'FindPackagesById()') {
    const id = odataArgument(url.searchParams.get('id')).toLowerCase();
    return send(res, 200, atomFeed(feedPackages(sourceUid).filter(p => p.Id.toLowerCase() === id), feedUrl, 'FindPackagesById'), 'application/atom+xml');
  }
  if ((match = rest.match(/^package\/([^/]+)\/([^/]+)$/))) {
    const pkg = findPackage(sourceUid, match[1], match[2]);
    if (!pkg) return send(res, 404, 'Not found');
    const countKey = (pkg.Id + '/' + pkg.Version).toLowerCase();
    downloadCounts[countKey] = (downloadCounts[countKey] || 0) + 1;
    return sendFile(res, pkg.file);
  }
  send(res, 404, 'Not found');
}

async function handle(req, res) {
  const url = new URL(req.url, 'http://' + (req.headers.host || 'localhost'));
  // The client asks e.g. "dpc//version": repeated slashes count as one.
  const pathname = url.pathname.replace(/\/{2,}/g, '/');
  const route = pathname.replace(/\/$/, '') || '/';

  const feedMatch = pathname.match(/^\/(feeds?)\/([^/]+)\/([^/]+)\/([^/]+)\/(.*)$/);
  if (feedMatch) return feed(req, res, url, feedMatch);

  if (req.method === 'GET' && route === '/') return send(res, 200, 'Deployment server stand-in');
  if (req.method === 'GET' && route === '/dpc/version') return send(res, 200, productVersion(path.join(filesDir, downloads['/dpc/download'])));
  if (req.method === 'GET' && downloads[route]) return sendFile(res, path.join(filesDir, downloads[route]));

  if (req.method === 'POST' && route === '/pair') {
    const body = JSON.parse((await readBody(req)).toString() || '{}');
    if (!body.computerUID) return send(res, 400, 'computerUID missing');
    paired[body.computerUID] = { authKey: crypto.randomBytes(32).toString('hex'), computerName: body.computerName };
    return send(res, 200, JSON.stringify({ authKey: paired[body.computerUID].authKey, domainKey }), 'application/json');
  }
  if (req.method === 'GET' && route === '/token') {
    const computerUID = url.searchParams.get('computerUID');
    if (!keyIsValid(computerUID, url.searchParams.get('key'), socketAuthKeyChangeInSeconds)) return send(res, 401, 'Unauthorized');
    const token = crypto.randomBytes(32).toString('hex');
    tokens[token] = computerUID;
    return send(res, 200, token);
  }

  if (req.method === 'POST' && route === '/emit') {
    const body = JSON.parse((await readBody(req)).toString() || '{}');
    io.emit(body.event, body.data);
    return send(res, 200, JSON.stringify({ event: body.event, clients: io.of('/').sockets.size }), 'application/json');
  }
  if (req.method === 'GET' && route === '/received') return send(res, 200, JSON.stringify(received, null, 1), 'application/json');

  send(res, 404, 'Not found');
}

const server = http.createServer((req, res) => {
  handle(req, res).catch(e => send(res, 400, String(e.message)));
});

// --- Socket.IO

const io = new Server(server);

io.use((socket, next) => {
  const query = socket.handshake.query;
  if (query.token && tokens[query.token] === query.computerUID && query.domainKey === domainKey) return next();
  next(new Error('Unauthorized'));
});

// A state package with no packageHash gets the hash of its .nupkg in its source's feed.
function withHash(pkg, computerUID) {
  if (pkg.version && !pkg.version.packageHash && pkg.source) {
    const found = findPackage(pkg.source.uid, pkg.package.name, pkg.version.version);
    if (found) pkg.version.packageHash = found.PackageHash;
  }
  return { ...pkg, computerUID };
}

function samePackage(a, b) {
  return a.package.name.toLowerCase() === b.package.name.toLowerCase() && a.version.packageHash === b.version.packageHash;
}

// Keeps a client's packageChange report as the package's state on the server, without the
// client's own "temp" (null in a report; sent back null it would replace the client's Temp).
function keepPackageState(computerUID, packages) {
  for (const reported of packages || []) {
    const { computerUID: uid = computerUID, temp, ...pkg } = reported;
    const computer = computerState(uid);
    const list = [computer.packages, computer.groupPackages].find(l => l.some(p => samePackage(p, pkg)))
      || (pkg.command && pkg.command.locked ? computer.groupPackages : computer.packages);
    const index = list.findIndex(p => samePackage(p, pkg));
    if (index >= 0) list[index] = pkg;
    else list.push(pkg);
  }
}

io.on('connection', socket => {
  const computerUID = socket.handshake.query.computerUID;
  const computer = computerState(computerUID);
  console.log('connected:', computerUID);

  socket.emit('sourceChange', { sources: state.sources });
  socket.emit('packageChange', { computerUIDs: [computerUID], packages: computer.packages.map(p => withHash(p, computerUID)) });
  socket.emit('packageChange', { computerUIDs: [computerUID], packages: computer.groupPackages.map(p => withHash(p, computerUID)), groupPackages: true });
  socket.emit('localInventoryChange', { applications: computer.applications });

  socket.onAny((event, data) => {
    received.push({ time: new Date().toISOString(), computerUID, event, data });
    if (event === 'packageChange' && data) keepPackageState(computerUID, data.packages);
  });
  socket.on('disconnect', reason => console.log('disconnected:', computerUID, reason));
});

server.listen(port, () => console.log('Deployment server stand-in listening on port ' + port + ', data in ' + dataDir));
