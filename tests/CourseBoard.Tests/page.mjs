// Drives the board page of a real BoardServer in Debian's Chromium: node page.mjs URL JOB
import assert from 'node:assert/strict';
import { chromium } from 'playwright-core';

const [url, job] = process.argv.slice(2);
// Playwright starts it without sandbox, background networking, component updates or sync.
const browser = await chromium.launch({ executablePath: '/usr/bin/chromium' });
const page = await browser.newPage({ viewport: { width: 1200, height: 900 } });
const texts = selector => page.$$eval(selector, nodes => nodes.map(node => node.textContent));
const served = () => page.evaluate(() => fetch('/api/board').then(response => response.json()));
const says = text => page.waitForFunction(text => document.querySelector('.status-strip').textContent.includes(text), text);
let posted = null;
if (job === 'update') {
    // Stands in for the window's chrome.webview.
    await page.exposeFunction('post', message => { posted = message; });
    await page.addInitScript(() => {
        const listeners = [];
        window.chrome = { webview: { postMessage: window.post, addEventListener: (type, listener) => listeners.push(listener) } };
        window.answer = data => listeners.forEach(listener => listener({ data }));
    });
}
if (job === 'failed-load') await page.route('**/api/board', route => route.fulfill({ status: 500 }));
await page.goto(url);
await page.waitForFunction(() => !document.documentElement.classList.contains('board-loading'));
const board = job === 'failed-load' ? null : await served();
try {
    if (job === 'board') {
        assert.deepEqual(await texts('.timetable-period'), Array.from({ length: 13 }, (_, index) => String(index + 1)));
        assert.deepEqual(await page.$$eval('.timetable-course', nodes => nodes.map(node => {
            const style = getComputedStyle(node);
            return [node.querySelector('strong').textContent, style.gridColumnStart - 1, style.gridRowStart - 1, style.gridRowEnd - 2, node.scrollHeight <= node.clientHeight];
        })), board.courses.map(course => [course.name, course.day, course.start, course.end, true]));
        const item = board.pending[0];
        const cells = await texts('#calendar-grid > *');
        assert.equal(cells.indexOf('1'), 7 + (new Date(item.due.slice(0, 7) + '-01T00:00').getDay() + 6) % 7);
        assert.ok(cells.includes(+item.due.slice(8, 10) + item.title));
        await says(board.courses.length + ' 门课程');
        assert.ok(await page.isVisible('#update-download'));
    } else if (job === 'failed-load') {
        assert.equal((await texts('.timetable-period')).length, 13);
        await says('无法加载');
    } else if (job === 'views') {
        await page.click('[data-view=pending]');
        assert.ok(await page.isHidden('#timetable-panel'));
        assert.deepEqual(await texts('.feed-row strong'), board.pending.slice().sort((a, b) => (a.due || '~') < (b.due || '~') ? -1 : 1).map(item => item.title));
        const row = page.locator('.feed-row', { hasText: board.pending[0].title });
        await row.click();
        assert.equal(await row.locator('.feed-detail a').getAttribute('href'), board.pending[0].url);
        await row.click();
        assert.ok(await row.locator('.feed-detail').isHidden());
        await page.click('[data-view=materials]');
        const courses = [...new Set(board.materials.map(item => item.course))];
        assert.deepEqual(await texts('.material-group h3'), courses);
        assert.deepEqual(await texts('.material-group a[target=_blank]'), courses.flatMap(course => board.materials.filter(item => item.course === course).map(item => item.title)));
    } else if (job === 'save') {
        await page.click('[data-view=settings]');
        assert.deepEqual(JSON.parse(await page.inputValue('#board-text')), board);
        board.courses.push({ name: '大学物理', day: 4, start: 3, end: 4 });
        await page.fill('#board-text', JSON.stringify(board));
        await page.click('#board-save');
        await says('已保存');
        assert.deepEqual(await served(), board);
        assert.ok((await texts('.timetable-course strong')).includes('大学物理'));
        await page.fill('#board-text', '{"courses": [');
        await page.click('#board-save');
        await says('不是有效的 JSON');
        await page.fill('#board-text', 'null');
        await page.click('#board-save');
        await says('400');
        assert.deepEqual(await served(), board);
    } else if (job === 'update') {
        await page.click('#update-download');
        assert.deepEqual(JSON.parse(posted), { type: 'update-download', url: board.update.url, password: board.update.password });
        await page.evaluate(() => window.answer({ type: 'update-download-result', opened: true, copied: true }));
        await says('已打开更新下载链接，提取码已复制');
        await page.evaluate(() => window.answer({ type: 'update-download-result', opened: false, copied: false }));
        await says('无法打开更新下载链接，提取码未能复制：' + board.update.password);
    }
} finally {
    await browser.close();
}
