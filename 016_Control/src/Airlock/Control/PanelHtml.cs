/*
 * Holds the whole panel page as one constant string of HTML, CSS and script, with nothing filled
 * in on the server. Each poll clears and rebuilds the two tables, but video tiles are kept: a
 * figure is looked up by its data-key, so its image, and with it the WebSocket or MJPEG stream, is
 * created only on the first poll that lists that key, and later polls only rewrite the caption. A
 * 404 from the poll shows the disabled message, any other failed status shows its code, and a
 * thrown fetch or JSON parse shows the unreachable message.
 */
namespace Airlock.Control;

/// <summary>
/// The panel display page served at /panel: polls /panel/encoders once a second for the video
/// channels, audio channels, video encoders and audio encoders/decoders; shows each video channel's
/// output tap live over /api/panel-display/preview/{n}/out and each video encoder's preview as the
/// MJPEG stream of /api/panel-display/venc-preview/{id}.
/// </summary>
public static class PanelHtml
{
    /// <summary>
    /// The raw string literal strips the indentation of its closing quotes from every line, so the
    /// page starts at the left margin. In the script, db prints both meter levels to one decimal,
    /// or a dash when the meter is missing or inactive. liveImg picks wss or ws to match the page's
    /// protocol and asks for blobs; on each message it shows the new blob through an object URL and
    /// then revokes the previous URL, so earlier frames are released. The first tick runs at once
    /// and then every 1000 ms.
    /// </summary>
    public const string Content = """
        <!doctype html>
        <html><head><meta charset="utf-8"><title>Airlock panel</title>
        <style>
        body{font-family:sans-serif;background:#111;color:#eee;margin:1em}
        table{border-collapse:collapse}td,th{padding:2px 10px;border-bottom:1px solid #333;text-align:left}
        figure{display:inline-block;margin:0 1em 1em 0}img{width:320px;min-height:180px;background:#000;display:block}
        </style></head><body>
        <p id="msg"></p>
        <h2>Video channels</h2><div id="sources"></div>
        <h2>Audio channels</h2><table id="audio"></table>
        <h2>Video encoders</h2><div id="venc"></div>
        <h2>Audio encoders and decoders</h2><table id="aud"></table>
        <script>
        const $ = id => document.getElementById(id);
        const db = m => m && m.active ? m.db0.toFixed(1) + ' / ' + m.db1.toFixed(1) + ' dB' : '-';
        function row(table, cells, head) {
          const tr = table.insertRow();
          for (const c of cells) { const td = document.createElement(head ? 'th' : 'td'); td.textContent = c; tr.appendChild(td); }
        }
        function tile(host, key, name, makeImg) {
          let f = host.querySelector('[data-key="' + key + '"]');
          if (!f) {
            f = document.createElement('figure'); f.dataset.key = key;
            f.appendChild(makeImg()); f.appendChild(document.createElement('figcaption'));
            host.appendChild(f);
          }
          f.lastChild.textContent = name;
          return f;
        }
        function liveImg(n) {
          const img = document.createElement('img');
          const ws = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + '/api/panel-display/preview/' + n + '/out');
          ws.binaryType = 'blob';
          ws.onmessage = e => { const old = img.src; img.src = URL.createObjectURL(e.data); if (old) URL.revokeObjectURL(old); };
          return img;
        }
        function mjpegImg(id) { const img = document.createElement('img'); img.src = '/api/panel-display/venc-preview/' + id; return img; }
        async function tick() {
          try {
            const r = await fetch('/panel/encoders');
            if (!r.ok) { $('msg').textContent = r.status === 404 ? 'The panel display is disabled in the settings.' : 'Error ' + r.status; return; }
            const d = await r.json(); $('msg').textContent = '';
            for (const s of d.sources) tile($('sources'), s.tmpId, s.name + ' - ' + s.state + ' - ' + s.bufferSec.toFixed(1) + ' s - ' + db(s.meterOut), () => liveImg(s.tmpId));
            const a = $('audio'); a.innerHTML = '';
            row(a, ['Channel', 'State', 'Delay', 'Target', 'In', 'Out', 'Alarm'], true);
            for (const e of d.encoders) row(a, [e.name, e.running ? e.state : 'stopped', e.bufferSec.toFixed(1) + ' s', e.targetSec + ' s', db(e.meterIn), db(e.meterOut), e.alarmActive ? 'ALARM' : '']);
            for (const e of d.tmpencoders) tile($('venc'), e.tmpencId, e.name + ' - ' + (e.running ? 'running' : 'stopped') + ' - ' + e.codec + ' ' + e.videoWidth + 'x' + e.videoHeight, () => mjpegImg(e.tmpencId));
            const b = $('aud'); b.innerHTML = '';
            row(b, ['Name', 'Kind', 'State', 'Integrated'], true);
            for (const e of d.tmpaudioencoders) row(b, [e.name, 'encoder', e.running ? 'running' : 'stopped', e.integratedLufs == null ? '-' : e.integratedLufs.toFixed(1) + ' LUFS']);
            for (const e of d.tmpaudiodecoders) row(b, [e.name, 'decoder', e.running ? 'running' : 'stopped', '-']);
          } catch (e) { $('msg').textContent = 'Server unreachable'; }
        }
        tick(); setInterval(tick, 1000);
        </script></body></html>
        """;
}
