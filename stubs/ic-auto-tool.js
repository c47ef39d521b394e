// Stand-in for the real ic-auto-tool.js automation script, which this project does not hold.
// It cannot reach the real trading site: it does no login and publishes nothing. It does the work
// its caller (MainForm) implies from its input: it asks the controlled browser's debugging port,
// reads accounts.local.json, logs the stock-time update it would make for the first account, runs
// rounds over all accounts until the .ic-loop-stop marker appears, waits for a multi-at time, and
// writes every line to ic-auto-tool.log as well as to its output.
'use strict';
const fs = require('fs');
const http = require('http');
const path = require('path');

const baseDir = process.cwd();
const logFile = path.join(baseDir, 'ic-auto-tool.log');
const stopFile = path.join(baseDir, '.ic-loop-stop');
const accountsFile = path.join(baseDir, 'accounts.local.json');

function stamp() {
  const d = new Date();
  const p = (n) => String(n).padStart(2, '0');
  return `${d.getFullYear()}-${p(d.getMonth() + 1)}-${p(d.getDate())} ${p(d.getHours())}:${p(d.getMinutes())}:${p(d.getSeconds())}`;
}

function log(text, isError) {
  const line = `[${stamp()}] ${text}`;
  fs.appendFileSync(logFile, line + '\n', 'utf8');
  (isError ? process.stderr : process.stdout).write(line + '\n');
}

function fail(text) {
  log(text, true);
  process.exit(1);
}

const sleep = (ms) => new Promise((resolve) => setTimeout(resolve, ms));
const stopRequested = () => fs.existsSync(stopFile);

function browserVersion() {
  return new Promise((resolve) => {
    const req = http.get('http://127.0.0.1:9222/json/version', { timeout: 3000 }, (res) => {
      let body = '';
      res.setEncoding('utf8');
      res.on('data', (chunk) => { body += chunk; });
      res.on('end', () => {
        try { resolve(JSON.parse(body)); } catch (e) { resolve(null); }
      });
    });
    req.on('timeout', () => req.destroy());
    req.on('error', () => resolve(null));
  });
}

function readAccounts() {
  if (!fs.existsSync(accountsFile)) fail('找不到账号文件：' + accountsFile);
  let list;
  try {
    list = JSON.parse(fs.readFileSync(accountsFile, 'utf8').replace(/^\uFEFF/, '')).accounts;
  } catch (e) {
    fail('账号文件不是有效的 JSON：' + e.message);
  }
  if (!Array.isArray(list)) fail('账号文件缺少 accounts 数组');
  const accounts = list.filter((a) => a && String(a.user || '').trim() && String(a.pass || ''));
  if (accounts.length === 0) fail('账号文件里没有可用账号');
  return accounts;
}

async function status() {
  const v = await browserVersion();
  if (!v) fail('受控浏览器未连接（127.0.0.1:9222 无响应）');
  log(`受控浏览器已连接：${v.Browser || '未知浏览器'}`);
}

async function connectBrowser() {
  const v = await browserVersion();
  if (!v) fail('受控浏览器未连接（127.0.0.1:9222 无响应）');
  log(`受控浏览器：${v.Browser || '未知浏览器'}；本替身不访问真实网站`);
}

// Returns false when the stop marker ended the pass between two accounts.
async function runPass(accounts) {
  await connectBrowser();
  for (let i = 0; i < accounts.length; i++) {
    if (stopRequested()) {
      log('检测到停止信号，已在账号之间停止。');
      return false;
    }
    log(`(${i + 1}/${accounts.length}) 账号 ${accounts[i].user}：开始本轮`);
    await sleep(2000);
    log(`(${i + 1}/${accounts.length}) 账号 ${accounts[i].user}：本轮结束（未连接真实网站，未发布任何内容）`);
  }
  log(`全部 ${accounts.length} 个账号本轮完成。`);
  return true;
}

// Rounds over all accounts, with a pause of a few seconds between them, until the stop marker.
async function runRounds(accounts) {
  for (let round = 1; ; round++) {
    log(`第 ${round} 轮开始`);
    if (!(await runPass(accounts))) return;
    for (let s = 0; s < 5; s++) {
      if (stopRequested()) {
        log(`检测到停止信号，第 ${round} 轮结束后已停止。`);
        return;
      }
      await sleep(1000);
    }
  }
}

async function updateStockTime(account) {
  await connectBrowser();
  log(`账号 ${account.user}：库存时间将更新为 ${stamp()}（未连接真实网站，未做任何修改）`);
}

async function waitUntil(text) {
  const m = /^(\d{4})-(\d{2})-(\d{2}) (\d{2}):(\d{2}):(\d{2})$/.exec(text || '');
  const when = m && new Date(+m[1], m[2] - 1, +m[3], +m[4], +m[5], +m[6]);
  if (!when || when.getMonth() !== m[2] - 1 || when.getDate() !== +m[3]) fail('定时时间格式不正确：' + (text || '（空）'));
  log(`等待到 ${text} 再开始多账号任务`);
  while (Date.now() < when.getTime()) {
    if (stopRequested()) {
      log('检测到停止信号，定时任务已取消。');
      return false;
    }
    await sleep(1000);
  }
  return true;
}

async function main() {
  const [mode, arg] = process.argv.slice(2);
  if (mode === 'status') return status();
  if (mode === 'check-accounts') {
    const accounts = readAccounts();
    accounts.forEach((a, i) => log(`账号 ${i + 1}：${a.user}`));
    return log(`共 ${accounts.length} 个账号。`);
  }
  if (mode === 'once') return runPass(readAccounts().slice(0, 1));
  if (mode === 'multi') return runRounds(readAccounts());
  if (mode === 'multi-at') {
    const accounts = readAccounts();
    if (await waitUntil(arg)) await runRounds(accounts);
    return;
  }
  if (mode === 'update') return updateStockTime(readAccounts()[0]);
  fail('未知模式：' + (mode || '（空）'));
}

main().catch((e) => fail('出错：' + e.message));
