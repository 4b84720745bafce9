// The recovery engine of SAVE MY VIDEO. The app (Engine in src/app.cs) starts it with Node.js and speaks
// JSON lines with it over stdin/stdout: a request {id, op, ...fields} gets {id, value} or {id, error};
// lines without an id are notices (progress, billingNotice, invoice). {"op":"cancel"} ends the running media
// operation. Settings come from settings.json beside this file, or from the file SAVEMYVIDEO_SETTINGS names.
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import readline from 'node:readline';
import crypto from 'node:crypto';
import { spawn } from 'node:child_process';
import { fileURLToPath } from 'node:url';

const settings = JSON.parse(fs.readFileSync(process.env.SAVEMYVIDEO_SETTINGS || path.join(path.dirname(fileURLToPath(import.meta.url)), 'settings.json'), 'utf8'));
const dataFolder = settings.dataFolder || path.join(process.env.LOCALAPPDATA || path.join(os.homedir(), '.local', 'share'), 'SaveMyVideo');
const stateFile = path.join(dataFolder, 'state.json');
const work = fs.mkdtempSync(path.join(os.tmpdir(), 'savemyvideo-'));
const USDT = 1000000, MB = 1024 * 1024;
const PRO_PRICE = 100 * USDT, PRO_HOURS = 720, INVOICE_SECONDS = 30 * 60;
const AWAITING = 'Awaiting Confirmation', CONFIRMED = 'Payment Confirmed', EXPIRED = 'Expired', CANCELLED = 'Cancelled';

// What lasts between runs: the PRO expiry and where it came from, the latest time seen (so a clock turned
// back is noticed) and every invoice.
let state = { expires: 0, origin: '', seen: 0, invoices: [] };
try { state = { ...state, ...JSON.parse(fs.readFileSync(stateFile, 'utf8')) }; } catch (error) { if (error.code !== 'ENOENT') throw error; }
const results = new Map();
const tasks = new Set();

function save() {
  fs.mkdirSync(dataFolder, { recursive: true });
  fs.writeFileSync(stateFile + '.tmp', JSON.stringify(state));
  fs.renameSync(stateFile + '.tmp', stateFile);
}

const now = () => Math.floor(Date.now() / 1000);
const send = message => process.stdout.write(JSON.stringify(message) + '\n');
const progress = (stage, done, total, frames) => send({ progress: { stage, done, total, frames } });

function account() {
  const time = now();
  const status = time < state.seen ? 'CLOCK_CHECK' : state.expires > time ? 'ACTIVE' : 'INACTIVE';
  if (time > state.seen) { state.seen = time; save(); }
  return { status, issued: time, expires: state.expires, origin: state.origin };
}

// Offline promo codes are checked against a key that this project does not hold, so none is accepted.
function activate({ code }) {
  if (!String(code ?? '').trim()) throw new Error('Enter an offline promo code.');
  throw new Error('This promo code is not valid.');
}

// Media work runs as a task: cancel ends the task's ffmpeg or ffprobe and the call fails with "cancel".
function cancel() {
  for (const task of tasks) { task.cancelled = true; for (const child of task.children) child.kill(); }
}

function check(task) {
  if (task.cancelled) throw new Error('Operation cancelled. Its unfinished result was discarded.');
}

async function media(operation, request) {
  const task = { cancelled: false, children: new Set() };
  const folder = fs.mkdtempSync(path.join(work, 'job-'));
  tasks.add(task);
  try {
    return await operation(task, folder, request);
  } catch (error) {
    fs.rmSync(folder, { recursive: true, force: true });
    check(task);
    throw error;
  } finally {
    tasks.delete(task);
  }
}

function run(task, command, args, onLine) {
  check(task);
  return new Promise((resolve, reject) => {
    const child = spawn(command, args, { windowsHide: true, stdio: ['ignore', 'pipe', 'pipe'] });
    const out = [], err = [];
    let partial = '';
    task.children.add(child);
    child.stdout.on('data', chunk => {
      out.push(chunk);
      if (!onLine) return;
      const lines = (partial + chunk).split('\n');
      partial = lines.pop();
      lines.forEach(onLine);
    });
    child.stderr.on('data', chunk => err.push(chunk));
    child.on('error', error => reject(new Error(`Cannot start ${command}: ${error.message}`)));
    child.on('close', code => {
      task.children.delete(child);
      const stderr = Buffer.concat(err).toString();
      if (task.cancelled) reject(new Error('Operation cancelled. Its unfinished result was discarded.'));
      else if (code !== 0) reject(new Error(`${path.basename(command)} failed: ${stderr.trim().split('\n').slice(-3).join(' ')}`));
      else resolve({ stdout: Buffer.concat(out), stderr });
    });
  });
}

// Runs ffmpeg with its -progress output driving the progress notices; resolves to the frames it wrote.
async function ffmpeg(task, args, stage, total) {
  let frames = 0, done;
  progress(stage, total ? 0 : undefined, total);
  await run(task, settings.ffmpeg, ['-hide_banner', '-nostdin', '-y', '-progress', 'pipe:1', '-nostats', ...args], line => {
    const [key, value] = line.trim().split('=');
    if (key === 'frame') frames = Number(value);
    if (key === 'out_time_us' && Number.isFinite(Number(value))) done = Number(value) / 1e6;
    if (key === 'progress') progress(stage, total ? done : undefined, total, frames);
  });
  return frames;
}

async function probe(task, file) {
  const { stdout } = await run(task, settings.ffprobe, ['-v', 'error', '-print_format', 'json', '-show_format', '-show_streams', file]);
  return JSON.parse(stdout.toString());
}

function keep(view, file, source) {
  const id = crypto.randomUUID();
  results.set(id, { view: { id, ...view }, file, source });
  return results.get(id).view;
}

const ops = { account, activate };

const input = readline.createInterface({ input: process.stdin });
input.on('line', async line => {
  let request;
  try { request = JSON.parse(line); } catch { return; }
  if (request.id == null) { if (request.op === 'cancel') cancel(); return; }
  try {
    if (!Object.hasOwn(ops, request.op)) throw new Error(`Unknown operation: ${request.op}`);
    send({ id: request.id, value: (await ops[request.op](request)) ?? null });
  } catch (error) {
    send({ id: request.id, error: error.message });
  }
});
input.on('close', () => {
  cancel();
  fs.rmSync(work, { recursive: true, force: true });
  process.exit(0);
});
