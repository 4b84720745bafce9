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
// A tool named without a folder is taken from beside node.exe when it is there (where the Windows app ships
// its tools), else from PATH.
for (const tool of ['ffmpeg', 'ffprobe', 'realesrgan']) {
  const beside = [settings[tool], settings[tool] + '.exe'].map(name => path.join(path.dirname(process.execPath), name));
  if (path.basename(settings[tool]) === settings[tool]) settings[tool] = beside.find(file => fs.existsSync(file)) ?? settings[tool];
}
const dataFolder = settings.dataFolder || path.join(process.env.LOCALAPPDATA || path.join(os.homedir(), '.local', 'share'), 'SaveMyVideo');
const stateFile = path.join(dataFolder, 'state.json');
const work = fs.mkdtempSync(path.join(os.tmpdir(), 'savemyvideo-'));
const USDT = 1000000, MB = 1024 * 1024;
const PRO_PRICE = 100 * USDT, PRO_HOURS = 720, INVOICE_SECONDS = 30 * 60;
const CANCEL_MESSAGE = 'Operation cancelled. Its unfinished result was discarded.';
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
  if (task.cancelled) throw new Error(CANCEL_MESSAGE);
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
      if (task.cancelled) reject(new Error(CANCEL_MESSAGE));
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

// Runs ffmpeg quietly for one short step, with no progress of its own.
const ffmpegStep = (task, args) => run(task, settings.ffmpeg, ['-hide_banner', '-nostdin', '-v', 'error', '-y', ...args]);

async function probe(task, file) {
  const { stdout } = await run(task, settings.ffprobe, ['-v', 'error', '-print_format', 'json', '-show_format', '-show_streams', file]);
  return JSON.parse(stdout.toString());
}

function keep(view, file, source) {
  const id = crypto.randomUUID();
  results.set(id, { view: { id, ...view }, file, source });
  return results.get(id).view;
}

// Video prices by the original file's size, in millionths of a USDT; over the last limit 19.99.
const VIDEO_PRICES = [[10 * MB, 1990000], [50 * MB, 2990000], [100 * MB, 5000000], [500 * MB, 7990000], [1024 * MB, 9990000], [5120 * MB, 14990000]];

async function video(task, folder, { path: source, reference }) {
  const size = fs.statSync(source).size;
  const diagnosis = {}, notes = [];
  progress('Inspecting the recording');
  const info = await probe(task, source).catch(error => { check(task); return { error: error.message }; });
  diagnosis.source = info;
  const duration = Number(info.format?.duration) || undefined;
  let extension = path.extname(source).slice(1).toLowerCase() || 'mp4';
  let recovered = path.join(folder, 'recovered.' + extension), method, frames = 0;
  try {
    await ffmpeg(task, ['-err_detect', 'ignore_err', '-fflags', '+genpts+discardcorrupt+igndts', '-i', source,
      '-map', '0:v?', '-map', '0:a?', '-c', 'copy', recovered], 'Copying the readable streams', duration);
    frames = await decodeToEnd(task, recovered, duration);
    method = 'Independent repair: the readable video and audio were copied with error tolerance.';
  } catch (error) {
    check(task);
    diagnosis.independentRepair = error.message;
  }
  if (!frames && reference) {
    extension = 'mp4';
    recovered = await rebuild(task, folder, source, reference, diagnosis);
    frames = await decodeToEnd(task, recovered);
    method = 'Rebuilt with the reference recording\'s H.264 parameters.';
    notes.push('Only the video stream can be rebuilt from a recording without its index; its audio is not recovered.');
  }
  if (!frames) {
    throw new Error(reference
      ? 'No decodable video could be recovered, even with the reference recording.'
      : 'This recording could not be repaired on its own. Choose a healthy reference recording from the same device and try again.');
  }

  const out = await probe(task, recovered);
  diagnosis.recovered = out;
  const picture = out.streams.find(stream => stream.codec_type === 'video');
  const audio = out.streams.filter(stream => stream.codec_type === 'audio');
  const length = Number(out.format.duration) || 0;
  const start = stream => Number(stream.start_time) || 0;
  const end = stream => start(stream) + (Number(stream.duration) || length);
  const stats = { width: picture.width, height: picture.height, duration: length, frames, videoCodec: picture.codec_name, audioCodecs: audio.map(stream => stream.codec_name) };
  if (audio.length) stats.sync = { start: +(start(audio[0]) - start(picture)).toFixed(3), end: +(end(audio[0]) - end(picture)).toFixed(3) };

  const stills = [];
  for (let index = 0; index < 4; index++) {
    progress('Decoding stills', index, 4);
    const still = path.join(folder, `still-${index + 1}.png`);
    await ffmpegStep(task, ['-ss', (length * (2 * index + 1) / 8).toFixed(3), '-i', recovered, '-frames:v', '1', still]);
    if (fs.existsSync(still)) stills.push(still);
  }
  const clip = path.join(folder, 'preview.mp4');
  await ffmpeg(task, ['-i', recovered, '-map', '0:v:0', '-map', '0:a:0?', '-vf',
    "scale=-2:'trunc(min(360,ih)/2)*2',drawtext=text=PREVIEW:fontcolor=white@0.7:borderw=2:fontsize=h/6:x=(w-text_w)/2:y=(h-text_h)/2",
    '-c:v', 'libx264', '-preset', 'veryfast', '-crf', '30', '-pix_fmt', 'yuv420p', '-c:a', 'aac', '-b:a', '96k', clip], 'Rendering the watermarked preview', length);
  notes.push(`${frames} frames decoded to the end without a fatal error.`, 'The preview is watermarked and reduced; the exported file is the full-quality recovery.');
  return keep({
    kind: 'video', status: 'VIDEO RECOVERED', method, stats, frames: stills, clip, notes, diagnosis,
    sourceName: path.basename(source), extension, base: (VIDEO_PRICES.find(([limit]) => size <= limit) ?? [0, 19990000])[1]
  }, recovered, source);
}

// Decodes the whole file and counts its video frames.
function decodeToEnd(task, file, duration) {
  return ffmpeg(task, ['-v', 'error', '-i', file, '-map', '0:v:0', '-f', 'null', '-'], 'Verifying by decoding to the end', duration);
}

// Reads a file through a cached window, so large recordings are walked without loading them whole.
function reader(file) {
  const fd = fs.openSync(file, 'r'), size = fs.fstatSync(fd).size, window = Buffer.alloc(4 * MB);
  let from = 0, to = 0;
  const at = (position, length) => {
    if (position < from || position + length > to) {
      from = position;
      to = from + fs.readSync(fd, window, 0, window.length, from);
    }
    return position - from;
  };
  return {
    size,
    u8: position => window[at(position, 1)],
    u16: position => window.readUInt16BE(at(position, 2)),
    u32: position => window.readUInt32BE(at(position, 4)),
    slice: (position, length) => {
      if (length > window.length) { const bytes = Buffer.alloc(length); fs.readSync(fd, bytes, 0, length, position); return bytes; }
      const offset = at(position, length);
      return Buffer.from(window.subarray(offset, offset + length));
    },
    close: () => fs.closeSync(fd)
  };
}

// MP4 boxes between start and end: type, content start and end (clamped to the file, which may be cut).
function* boxes(file, start, end) {
  for (let position = start; position + 8 <= end;) {
    let size = file.u32(position), header = 8;
    const type = file.slice(position + 4, 4).toString('latin1');
    if (size === 1) { size = file.u32(position + 8) * 2 ** 32 + file.u32(position + 12); header = 16; }
    else if (size === 0) size = end - position;
    if (size < header) return;
    yield { type, start: position + header, end: Math.min(position + size, end) };
    position += size;
  }
}

// Finds the first box along a path of types; sample descriptions and entries hold their children after
// a fixed header.
const SKIP = { stsd: 8, avc1: 78, avc3: 78 };
function find(file, start, end, types) {
  for (const box of boxes(file, start, end)) {
    if (!types[0].split('|').includes(box.type)) continue;
    if (types.length === 1) return box;
    const found = find(file, box.start + (SKIP[box.type] ?? 0), box.end, types.slice(1));
    if (found) return found;
  }
}

const NAL_TYPES = new Set([1, 5, 6, 7, 8, 9]);

async function rebuild(task, folder, source, reference, diagnosis) {
  progress('Reading the reference recording');
  const stream = (await probe(task, reference)).streams.find(item => item.codec_type === 'video');
  if (stream?.codec_name !== 'h264') throw new Error('The reference recording must hold H.264 video in MP4 or MOV.');
  const { stdout } = await run(task, settings.ffprobe, ['-v', 'error', '-select_streams', 'v:0', '-show_entries', 'packet=size', '-of', 'csv=p=0', reference]);
  const largest = 2 * Math.max(0, ...stdout.toString().split('\n').map(Number).filter(Number.isFinite));
  const model = reader(reference);
  const sets = [];
  try {
    // avcC: 5 bytes of profile and length size, then the counted SPS (low 5 bits) and PPS, each 16-bit sized.
    const config = find(model, 0, model.size, ['moov', 'trak', 'mdia', 'minf', 'stbl', 'stsd', 'avc1|avc3', 'avcC']);
    let position = config ? config.start + 5 : 0;
    for (const mask of config ? [31, 255] : []) {
      for (let count = model.u8(position++) & mask; count > 0; count--) {
        const length = model.u16(position);
        sets.push(model.slice(position + 2, length));
        position += 2 + length;
      }
    }
  } finally {
    model.close();
  }
  if (!sets.length) throw new Error('The reference recording holds no H.264 parameter sets.');

  progress('Walking the damaged recording\'s media data');
  const damaged = reader(source);
  const data = find(damaged, 0, damaged.size, ['mdat']) ?? { start: 0, end: damaged.size };
  const header = position => {
    if (position + 5 > data.end) return false;
    const head = damaged.u8(position + 4);
    return damaged.u32(position) > 0 && !(head & 0x80) && NAL_TYPES.has(head & 31);
  };
  const annexB = path.join(folder, 'rebuilt.h264');
  const output = fs.openSync(annexB, 'w');
  const start = Buffer.from([0, 0, 0, 1]);
  for (const set of sets) fs.writeSync(output, Buffer.concat([start, set]));
  let units = 0, skipped = 0, synced = true;
  try {
    for (let position = data.start; position < data.end;) {
      const next = header(position) ? position + 4 + damaged.u32(position) : Infinity;
      // In step with the previous unit one plausible header is enough. After skipped bytes (audio, damage)
      // the unit must also be no larger than twice the reference's largest frame, or be followed by another
      // plausible unit, so bytes that only resemble a length are stepped over.
      if (next <= data.end && (synced || next === data.end || next - position - 4 <= largest || header(next))) {
        fs.writeSync(output, Buffer.concat([start, damaged.slice(position + 4, next - position - 4)]));
        units++;
        position = next;
        synced = true;
      } else {
        position++;
        skipped++;
        synced = false;
      }
      // Yields now and then, so a cancel request is read.
      if ((units + skipped) % 65536 === 0) { await new Promise(setImmediate); check(task); }
    }
  } finally {
    fs.closeSync(output);
    damaged.close();
  }
  diagnosis.rebuild = { reference: path.basename(reference), parameterSets: sets.length, units, skippedBytes: skipped };

  const rebuilt = path.join(folder, 'rebuilt.mp4');
  await ffmpeg(task, ['-fflags', '+genpts', '-framerate', stream.r_frame_rate, '-f', 'h264', '-i', annexB, '-c', 'copy', rebuilt], 'Wrapping the rebuilt stream');
  return rebuilt;
}

// Decodes a photo at full resolution into RGB bytes, with what the decoder warned about, and writes
// them as before.png (shown even where the source is WebP or TIFF).
async function decode(task, folder, file) {
  const info = await probe(task, file).catch(error => { check(task); throw new Error(`This file could not be read as an image. ${error.message}`); });
  const stream = info.streams.find(item => item.codec_type === 'video');
  if (!stream?.width) throw new Error('This file could not be read as an image.');
  const { width, height } = stream;
  const { stdout, stderr } = await run(task, settings.ffmpeg, ['-hide_banner', '-nostdin', '-v', 'warning', '-i', file, '-frames:v', '1', '-f', 'rawvideo', '-pix_fmt', 'rgb24', 'pipe:1']);
  if (stdout.length < width * height * 3) throw new Error('This file could not be read as an image.');
  const pixels = stdout.subarray(0, width * height * 3);
  const warnings = stderr.split('\n').filter(line => line.trim() && !line.includes('swscaler'));
  const bands = flatBands(pixels, width, height);
  const before = await writePng(task, folder, pixels, width, height, path.join(folder, 'before.png'));
  return { width, height, pixels, bands, before, diagnosis: { codec: stream.codec_name, pixelFormat: stream.pix_fmt, fileSize: fs.statSync(file).size, warnings, damagedBands: bands } };
}

// Damaged bands: runs of at least one JPEG block row (8) of whole rows that decoded to one flat colour,
// as a cut or corrupted JPEG leaves them.
function flatBands(pixels, width, height) {
  const bands = [];
  let top = -1;
  for (let y = 0; y <= height; y++) {
    let flat = y < height;
    for (let x = 3, row = y * width * 3; flat && x < width * 3; x++) flat = pixels[row + x] === pixels[row + x % 3];
    if (flat && top < 0) top = y;
    if (!flat && top >= 0) {
      if (y - top >= 8) bands.push({ top, rows: y - top });
      top = -1;
    }
  }
  return bands;
}

async function writePng(task, folder, pixels, width, height, output) {
  const raw = path.join(folder, 'pixels.rgb');
  fs.writeFileSync(raw, pixels);
  await ffmpegStep(task, ['-f', 'rawvideo', '-pix_fmt', 'rgb24', '-s', `${width}x${height}`, '-i', raw, '-frames:v', '1', output]);
  fs.rmSync(raw);
  return output;
}

async function inspectPhoto(task, folder, { path: source }) {
  progress('Decoding the photo');
  const { width, height, before, diagnosis } = await decode(task, folder, source);
  return { width, height, before, diagnosis };
}

// Marks a dot or a stroke: points are fractions of the width and height, the radius a fraction of the
// shorter side; every pixel whose centre lies within the radius of the path is masked.
function paint(mask, width, height, { points = [], radius = 0 }) {
  const r = Math.max(0.5, radius * Math.min(width, height));
  const at = points.map(([x, y]) => [x * width, y * height]);
  const segments = at.length === 1 ? [[at[0], at[0]]] : at.slice(1).map((point, index) => [at[index], point]);
  for (const [[ax, ay], [bx, by]] of segments) {
    const dx = bx - ax, dy = by - ay, length = dx * dx + dy * dy;
    for (let y = Math.max(0, Math.floor(Math.min(ay, by) - r)); y < Math.min(height, Math.ceil(Math.max(ay, by) + r)); y++) {
      for (let x = Math.max(0, Math.floor(Math.min(ax, bx) - r)); x < Math.min(width, Math.ceil(Math.max(ax, bx) + r)); x++) {
        const t = length ? Math.min(1, Math.max(0, ((x + 0.5 - ax) * dx + (y + 0.5 - ay) * dy) / length)) : 0;
        const ex = ax + t * dx - x - 0.5, ey = ay + t * dy - y - 0.5;
        if (ex * ex + ey * ey <= r * r) mask[y * width + x] = 1;
      }
    }
  }
}

// Fills masked pixels from their unmasked neighbours, layer by layer from the mask's edge inwards: each
// pixel of a layer takes the average of its known neighbours, then becomes known for the next layer.
async function fill(task, pixels, mask, width, height) {
  const known = Uint8Array.from(mask, masked => 1 - masked), queued = new Uint8Array(mask.length);
  const around = (index, visit) => {
    const x = index % width, y = (index - x) / width;
    for (let ny = Math.max(0, y - 1); ny <= Math.min(height - 1, y + 1); ny++)
      for (let nx = Math.max(0, x - 1); nx <= Math.min(width - 1, x + 1); nx++)
        if (nx !== x || ny !== y) visit(ny * width + nx);
  };
  let layer = [];
  for (let index = 0; index < mask.length; index++) {
    if (!mask[index]) continue;
    let edge = false;
    around(index, next => { edge ||= known[next] === 1; });
    if (edge) { layer.push(index); queued[index] = 1; }
  }
  while (layer.length) {
    const values = layer.map(index => {
      const sum = [0, 0, 0];
      let count = 0;
      around(index, next => {
        if (!known[next]) return;
        for (let channel = 0; channel < 3; channel++) sum[channel] += pixels[next * 3 + channel];
        count++;
      });
      return sum.map(total => Math.round(total / count));
    });
    layer.forEach((index, item) => { pixels.set(values[item], index * 3); known[index] = 1; });
    const next = [];
    for (const index of layer) around(index, neighbour => { if (!known[neighbour] && !queued[neighbour]) { queued[neighbour] = 1; next.push(neighbour); } });
    layer = next;
    await new Promise(setImmediate);
    check(task);
  }
}

// Enhancement filters in the order they apply. No face model is available, so face is a gentle sharpen.
const FILTERS = [
  ['denoise', 'hqdn3d=4:3:6:4.5'],
  ['deblur', 'unsharp=5:5:1.0'],
  ['exposure', 'normalize=independence=0'],
  ['oldPhoto', 'normalize=independence=1,eq=saturation=1.25'],
  ['face', 'unsharp=3:3:0.4']
];
const PHOTO_PRICES = { repair: 990000, enhance2: 990000, enhance4: 1490000, combined: 1990000 };

async function photo(task, folder, { path: source, mode, scale, marks = [], options = {} }) {
  const factor = Number(scale) === 4 ? 4 : 2;
  progress('Decoding the photo');
  const image = await decode(task, folder, source);
  const { width, height, before } = image;
  const notes = [], steps = [];
  let output = before;
  if (mode !== 'enhance') {
    progress('Filling damaged areas');
    const mask = new Uint8Array(width * height);
    for (const mark of marks) paint(mask, width, height, mark);
    if (options.automatic) for (const band of image.bands) mask.fill(1, band.top * width, (band.top + band.rows) * width);
    const masked = mask.reduce((total, value) => total + value, 0);
    const pixels = Buffer.from(image.pixels);
    await fill(task, pixels, mask, width, height);
    output = await writePng(task, folder, pixels, width, height, path.join(folder, 'repaired.png'));
    steps.push(masked ? `${masked} masked pixels filled from their neighbours` : 'readable pixels recovered');
    notes.push(`${marks.length} brush marks and ${options.automatic ? image.bands.length : 0} detected damaged bands were filled.`);
  }
  if (mode !== 'repair') {
    const chosen = FILTERS.filter(([option]) => options[option]);
    const filtered = path.join(folder, 'filtered.png');
    progress('Applying enhancement filters');
    await ffmpegStep(task, ['-i', output, '-frames:v', '1',
      ...(chosen.length ? ['-vf', chosen.map(([, filter]) => filter).join(',')] : []), filtered]);
    progress(`Upscaling ${factor}x with Real-ESRGAN`);
    output = path.join(folder, 'enhanced.png');
    await run(task, settings.realesrgan, ['-i', filtered, '-o', output, '-s', String(factor), '-n', 'realesrgan-x4plus']);
    steps.push(`${chosen.map(([option]) => option).join(', ') || 'no filters'}, Real-ESRGAN ${factor}x`);
  }
  const result = (await probe(task, output)).streams[0];
  notes.push('The output is a lossless PNG; the original file is left unchanged.');
  return keep({
    kind: 'photo', status: { repair: 'PHOTO REPAIRED', enhance: 'PHOTO ENHANCED' }[mode] ?? 'PHOTO REPAIRED AND ENHANCED',
    method: steps.join('; '), stats: { width, height, outWidth: result.width, outHeight: result.height },
    originalSize: fs.statSync(source).size, outputSize: fs.statSync(output).size, before, after: output, notes,
    diagnosis: image.diagnosis, sourceName: path.basename(source), extension: 'png',
    base: mode === 'enhance' ? PHOTO_PRICES['enhance' + factor] : PHOTO_PRICES[mode] ?? PHOTO_PRICES.combined
  }, output, source);
}

function expire(invoice) {
  if (invoice.status === AWAITING && now() > invoice.expires) invoice.status = EXPIRED;
  return invoice;
}

function invoiceById(id) {
  const invoice = state.invoices.find(item => item.id === id);
  if (!invoice) throw new Error('This invoice is not on this computer.');
  return expire(invoice);
}

function stored(id) {
  const kept = results.get(id);
  if (!kept) throw new Error('This result is no longer available. Run the recovery again.');
  return kept;
}

// A result may be exported while PRO is active, or once a file invoice for it is paid.
const authorized = id => account().status === 'ACTIVE' || state.invoices.some(invoice => invoice.kind === 'file' && invoice.result === id && invoice.status === CONFIRMED);

function buy({ resultId, kind, confirmBilling }) {
  if (confirmBilling !== true) throw new Error('Confirm the purchase to create an invoice.');
  if (kind !== 'file' && kind !== 'pro') throw new Error(`Unknown purchase: ${kind}`);
  const view = kind === 'file' ? stored(resultId).view : null;
  const base = view ? view.base : PRO_PRICE;
  // The order's own fraction (1 to 9999 millionths) tells its transfer apart from other awaiting orders.
  const used = new Set(state.invoices.filter(item => expire(item).status === AWAITING).map(item => item.amount - item.base));
  let fraction;
  do fraction = crypto.randomInt(1, 10000); while (used.has(fraction));
  const created = now();
  const invoice = {
    id: crypto.randomBytes(6).toString('hex').toUpperCase(), status: AWAITING, name: view ? view.sourceName : 'Unlimited PRO • 30 days',
    kind, result: view ? resultId : null, base, amount: base + fraction, wallet: settings.wallet, created, expires: created + INVOICE_SECONDS
  };
  state.invoices.push(invoice);
  save();
  return invoice;
}

// Asks the TRON API for confirmed USDT transfers to the wallet within the invoice's window; one of the
// exact amount (and transaction id, when given) that no other invoice used confirms it.
async function settle(invoice, txId = '') {
  const query = new URLSearchParams({
    only_confirmed: 'true', only_to: 'true', contract_address: settings.usdtContract,
    min_timestamp: invoice.created * 1000, max_timestamp: invoice.expires * 1000, limit: 200
  });
  let transfers;
  try {
    const reply = await fetch(`${settings.tronApi}/v1/accounts/${invoice.wallet}/transactions/trc20?${query}`);
    if (!reply.ok) throw new Error(`HTTP ${reply.status}`);
    transfers = (await reply.json()).data ?? [];
  } catch (error) {
    throw new Error(`The TRON network could not be checked: ${error.cause?.message ?? error.message}`);
  }
  if (invoice.status === AWAITING || invoice.status === EXPIRED) {
    const used = new Set(state.invoices.map(item => item.tx).filter(Boolean));
    const transfer = transfers.find(item => item.value === String(invoice.amount) && (!txId || item.transaction_id === txId) && !used.has(item.transaction_id));
    if (transfer) {
      invoice.status = CONFIRMED;
      invoice.tx = transfer.transaction_id;
      if (invoice.kind === 'pro') {
        state.expires = Math.max(now(), state.expires) + PRO_HOURS * 3600;
        state.origin = `USDT payment, invoice ${invoice.id}`;
      }
    }
  }
  expire(invoice);
  save();
  return invoice;
}

async function verify({ invoiceId, txId }) {
  const invoice = invoiceById(invoiceId);
  if (invoice.status !== AWAITING && invoice.status !== EXPIRED) return invoice;
  send({ billingNotice: 'Checking the TRON network for this payment…' });
  return settle(invoice, String(txId ?? '').trim());
}

function cancelInvoice({ invoiceId }) {
  const invoice = invoiceById(invoiceId);
  if (invoice.status !== AWAITING) throw new Error(`Only an invoice awaiting confirmation can be cancelled; this one is ${invoice.status}.`);
  invoice.status = CANCELLED;
  save();
  return invoice;
}

const orders = () => state.invoices.map(expire).sort((a, b) => b.created - a.created);

// get and export name the result resultId: the request's own id is the transport's.
const get = ({ resultId }) => ({ ...stored(resultId).view, authorized: authorized(resultId) });

function exportResult({ resultId, output, confirmOverwrite }) {
  const kept = stored(resultId);
  if (!authorized(resultId)) throw new Error('Pay for this file or activate Unlimited PRO to export it.');
  const exists = fs.existsSync(output);
  if (exists && fs.realpathSync.native(output) === fs.realpathSync.native(kept.source)) throw new Error('Choose a new filename: exports never replace the original file.');
  if (exists && confirmOverwrite !== true) throw new Error(`${output} already exists.`);
  fs.copyFileSync(kept.file, output);
  return { saved: `Saved to ${output}` };
}

// While invoices await confirmation they are checked every pollSeconds; a change of status is sent as a
// notice so Checkout updates by itself.
function poll() {
  setTimeout(async () => {
    for (const invoice of state.invoices.filter(item => item.status === AWAITING)) {
      try { await settle(invoice); } catch { if (expire(invoice).status !== AWAITING) save(); }
      if (invoice.status !== AWAITING) send({ invoice });
    }
    poll();
  }, settings.pollSeconds * 1000).unref();
}
poll();

const ops = {
  account, activate, get, export: exportResult, buy, verify, cancelInvoice, orders,
  video: request => media(video, request),
  inspectPhoto: request => media(inspectPhoto, request),
  photo: request => media(photo, request)
};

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
