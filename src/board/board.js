'use strict';
// Draws the board from /api/board and talks to the window (BoardForm) through chrome.webview.
const days = ['周一', '周二', '周三', '周四', '周五', '周六', '周日'];
const byId = id => document.getElementById(id);
// Present only inside the board window.
const webview = window.chrome && window.chrome.webview;
let board = {};

// Every list of the board data may be missing.
function list(name) {
    return board && Array.isArray(board[name]) ? board[name] : [];
}

function element(tag, className, text) {
    const node = document.createElement(tag);
    if (className) node.className = className;
    if (text != null) node.textContent = text;
    return node;
}

function link(url, text) {
    const node = element('a', null, text);
    node.href = url;
    node.target = '_blank';
    return node;
}

function setStatus(text) {
    byId('status').textContent = text;
}

// A course keeps its colour between redraws.
function hue(text) {
    let sum = 0;
    for (const char of String(text)) sum = (sum * 31 + char.codePointAt(0)) % 360;
    return sum;
}

function drawTimetable() {
    const grid = byId('timetable-grid');
    const today = (new Date().getDay() + 6) % 7;
    grid.replaceChildren(...days.map((day, index) => {
        const head = element('div', 'timetable-day' + (index === today ? ' today' : ''), day);
        head.style.gridColumn = index + 2;
        return head;
    }));
    for (let period = 1; period <= 13; period++) {
        const label = element('div', 'timetable-period', period);
        label.style.gridRow = period + 1;
        grid.append(label);
        for (let day = 1; day <= 7; day++) {
            const slot = element('div', 'timetable-slot');
            slot.style.gridArea = (period + 1) + ' / ' + (day + 1);
            grid.append(slot);
        }
    }
    for (const course of list('courses')) {
        const card = element('div', 'timetable-course');
        card.append(element('strong', null, course.name), ...[course.room, course.teacher].filter(Boolean).map(text => element('span', null, text)));
        card.style.gridColumn = course.day + 1;
        card.style.gridRow = (course.start + 1) + ' / ' + (course.end + 2);
        card.style.setProperty('--hue', hue(course.name));
        grid.append(card);
    }
}

// Due soonest first; items without a due date go last.
function pendingSorted() {
    return list('pending').slice().sort((a, b) => (a.due || '~') < (b.due || '~') ? -1 : 1);
}

function drawCalendar() {
    const now = new Date();
    const year = now.getFullYear();
    const month = now.getMonth();
    byId('calendar-title').textContent = year + '年' + (month + 1) + '月';
    const grid = byId('calendar-grid');
    grid.replaceChildren(...days.map(day => element('div', 'calendar-head', day.slice(1))));
    for (let blank = (new Date(year, month, 1).getDay() + 6) % 7; blank > 0; blank--) grid.append(element('div'));
    const pending = pendingSorted();
    const prefix = year + '-' + String(month + 1).padStart(2, '0') + '-';
    for (let day = 1; day <= new Date(year, month + 1, 0).getDate(); day++) {
        const cell = element('div', 'calendar-day' + (day === now.getDate() ? ' today' : ''));
        cell.append(element('b', null, day));
        for (const item of pending) {
            if (String(item.due).slice(0, 10) === prefix + String(day).padStart(2, '0')) cell.append(element('span', 'calendar-due', item.title));
        }
        grid.append(cell);
    }
}

function drawPending() {
    const rows = pendingSorted().map(item => {
        const row = element('article', 'feed-row');
        const head = element('div', 'feed-head');
        head.append(element('span', 'feed-course', item.course), element('strong', null, item.title),
            element('time', null, item.due ? '截止 ' + String(item.due).replace('T', ' ') : '无截止时间'));
        const detail = element('div', 'feed-detail');
        detail.append(element('p', null, item.detail || '暂无详情'));
        if (item.url) detail.append(link(item.url, '打开链接'));
        row.append(head, detail);
        // A click on the link itself opens it and leaves the row as it is.
        row.addEventListener('click', event => {
            if (!event.target.closest('a')) row.classList.toggle('expanded');
        });
        return row;
    });
    byId('pending-feed').replaceChildren(...(rows.length ? rows : [element('p', 'empty', '没有待办事项')]));
}

function drawMaterials() {
    const groups = new Map();
    for (const item of list('materials')) {
        if (!groups.has(item.course)) groups.set(item.course, element('ul'));
        const entry = element('li');
        entry.append(link(item.url, item.title));
        groups.get(item.course).append(entry);
    }
    const sections = [...groups].map(([course, links]) => {
        const group = element('section', 'material-group');
        group.append(element('h3', null, course || '其他'), links);
        return group;
    });
    byId('materials-list').replaceChildren(...(sections.length ? sections : [element('p', 'empty', '没有资料')]));
}

function draw() {
    drawTimetable();
    drawCalendar();
    drawPending();
    drawMaterials();
    byId('board-text').value = JSON.stringify(board, null, 2);
    byId('update-download').hidden = !(board && board.update);
    setStatus(list('courses').length + ' 门课程 · ' + list('pending').length + ' 项待办 · ' + list('materials').length + ' 份资料');
    fitTimetableRows();
}

// Grows the period rows from their base height until no course card's text is cut off.
function fitTimetableRows() {
    const grid = byId('timetable-grid');
    const cards = [...grid.querySelectorAll('.timetable-course')];
    for (let row = 36; row <= 240; row += 4) {
        grid.style.setProperty('--row', row + 'px');
        if (!cards.some(card => card.scrollHeight > card.clientHeight)) return;
    }
}

function showView(name) {
    for (const panel of document.querySelectorAll('[data-panel]')) panel.hidden = panel.dataset.panel !== name;
    for (const button of document.querySelectorAll('[data-view]')) button.classList.toggle('active', button.dataset.view === name);
    if (name === 'timetable') fitTimetableRows();
}

document.querySelectorAll('[data-view]').forEach(button => button.addEventListener('click', () => showView(button.dataset.view)));

byId('board-save').addEventListener('click', async () => {
    const text = byId('board-text').value;
    let data;
    try {
        data = JSON.parse(text);
    } catch (error) {
        setStatus('看板数据不是有效的 JSON，未保存：' + error.message);
        return;
    }
    try {
        const response = await fetch('/api/board', { method: 'PUT', headers: { 'Content-Type': 'application/json' }, body: text });
        if (!response.ok) throw new Error('服务器拒绝（' + response.status + '）');
        board = data;
        draw();
        setStatus('已保存');
    } catch (error) {
        setStatus('保存失败：' + error.message);
    }
});

// The window checks the link, copies the password, opens the link and answers with the result.
byId('update-download').addEventListener('click', () => {
    if (!webview) {
        setStatus('请在看板窗口中下载更新');
        return;
    }
    webview.postMessage(JSON.stringify({ type: 'update-download', url: board.update.url, password: board.update.password || '' }));
    setStatus('正在打开更新下载链接…');
});

if (webview) {
    webview.addEventListener('message', event => {
        const result = event.data;
        if (!result || result.type !== 'update-download-result') return;
        const password = board && board.update && board.update.password;
        setStatus((result.opened ? '已打开更新下载链接' : '无法打开更新下载链接')
            + (result.copied ? '，提取码已复制' : password ? '，提取码未能复制：' + password : ''));
    });
}

window.addEventListener('resize', fitTimetableRows);
fetch('/api/board', { cache: 'no-store' })
    .then(response => {
        if (!response.ok) throw new Error('HTTP ' + response.status);
        return response.json();
    })
    .then(data => {
        board = data;
        draw();
    })
    .catch(error => {
        draw();
        setStatus('看板数据无法加载：' + error.message);
    })
    .finally(() => document.documentElement.classList.remove('board-loading'));
