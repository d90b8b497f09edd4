// Yer tutucu: WelsaNex Forge servisinin yerine kurulum dosyasına gömülen küçük Node.js sunucusu.
// %ProgramData%\WelsaNex Forge\config.json'daki portu dinler; /api/v1/health gerçek Forge'un lisans
// sunucusu denetimini temsil eder ve burada lisans sunucusu olmadığından her zaman reddeder.
const fs = require('fs');
const http = require('http');
const path = require('path');

const ayar = JSON.parse(fs.readFileSync(path.join(process.env.ProgramData || '', 'WelsaNex Forge', 'config.json'), 'utf8'));

http.createServer((istek, yanit) => {
  if (istek.method === 'GET' && istek.url === '/api/v1/health') {
    yanit.writeHead(200, { 'Content-Type': 'application/json; charset=utf-8' });
    yanit.end(JSON.stringify({ license: false, licenseMessage: 'Lisans sunucusu anahtarı doğrulamadı.' }));
  } else {
    yanit.writeHead(404);
    yanit.end();
  }
}).listen(ayar.port || 7470, () => console.log(`WelsaNex Forge (yer tutucu) ${ayar.port || 7470} portunda`));
