// Opens the terminal page from the desktop build's output in headless Chromium, with a stand-in
// for WebView2's window.chrome.webview that records what the page posts to the host.
import { test } from 'node:test';
import assert from 'node:assert/strict';
import { chromium } from 'playwright-core';

const page = new URL('../../001_ZenmevanControlDesktop/bin/Debug/net10.0-windows/Terminal/index.html', import.meta.url);
const flags = ['--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking',
  '--disable-component-update', '--disable-sync'];

test('the terminal page starts, speaks to the host only while active, and shows what it is given', async () => {
  const browser = await chromium.launch({ executablePath: '/usr/bin/chromium', args: flags });
  try {
    const tab = await browser.newPage();
    await tab.addInitScript(() => {
      window.posted = [];
      window.chrome = Object.assign(window.chrome || {}, { webview: { postMessage: message => window.posted.push(message) } });
    });
    await tab.goto(page.href);

    // What MainWindow's --terminal-smoke run reads.
    const smoke = await tab.evaluate(() => ({ xtermLoaded: typeof Terminal === 'function', fitAddonLoaded: typeof FitAddon !== 'undefined',
      bridgeReady: !!window.controlTerminal, size: window.controlTerminal?.size() }));
    assert.equal(smoke.xtermLoaded && smoke.fitAddonLoaded && smoke.bridgeReady, true);
    assert.ok(smoke.size.columns > 0 && smoke.size.rows > 0);
    assert.deepEqual(await tab.evaluate(() => window.posted), [{ type: 'ready' }]);

    await tab.focus('.xterm-helper-textarea');
    await tab.keyboard.type('id');
    assert.deepEqual(await tab.evaluate(() => window.posted.slice(1)), []);

    await tab.evaluate(() => window.controlTerminal.setActive(true));
    await tab.keyboard.type('ls');
    const posted = await tab.evaluate(() => window.posted.slice(1));
    assert.deepEqual(posted[0], { type: 'resize', ...smoke.size });
    assert.deepEqual(posted.slice(1), [{ type: 'input', data: 'l' }, { type: 'input', data: 's' }]);

    await tab.evaluate(() => window.controlTerminal.write('hello from the gateway\r\n'));
    await tab.waitForFunction(() => document.querySelector('.xterm-rows').textContent.includes('hello from the gateway'));
  } finally {
    await browser.close();
  }
});
