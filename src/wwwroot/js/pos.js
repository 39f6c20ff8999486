// The app's own page scripts, called from .NET through IJSRuntime.

// Body attributes set by the layout (DomManipulatorService).
window.DomManipulator = {
    setAttribute(selector, name, value) {
        document.querySelector(selector)?.setAttribute(name, value);
    },
    clearAllAttributes(selector) {
        const el = document.querySelector(selector);
        if (el) [...el.attributes].forEach(a => el.removeAttribute(a.name));
    }
};

// The page-blocking overlay shown while a long call runs (UserDialogsService).
window.UserDialogs = {
    block(message) {
        let el = document.getElementById('pos-block');
        if (!el) {
            el = document.createElement('div');
            el.id = 'pos-block';
            el.className = 'pos-block';
            document.body.appendChild(el);
        }
        el.textContent = message || '';
    },
    unBlock() {
        document.getElementById('pos-block')?.remove();
    }
};

// Bootstrap modals by selector (ModalManagerService).
window.BlazorModalManagerService = {
    show(selector) { bootstrap.Modal.getOrCreateInstance(document.querySelector(selector)).show(); },
    hide(selector) { bootstrap.Modal.getInstance(document.querySelector(selector))?.hide(); }
};

// Idle sign-out countdown (MainLayout). Any touch, click or key restarts it; in the last
// seconds it warns once a second; at zero it reports the timeout and starts over. A limit of
// 0 switches it off. hold/release pause it while a long job (backup) runs.
window.IdleWatch = (() => {
    const WARN = 10;
    const events = ['pointerdown', 'keydown', 'touchstart', 'wheel'];
    let ref = null, limit = 0, last = Date.now(), timer = 0, warned = false, holds = 0;

    function call(method, arg) { ref?.invokeMethodAsync(method, arg).catch(() => { }); }

    function activity() {
        last = Date.now();
        if (warned) { warned = false; call('OnIdleClear', 0); }
    }

    function tick() {
        if (!ref || limit <= 0 || holds > 0) return;
        const left = limit - Math.floor((Date.now() - last) / 1000);
        if (left <= 0) {
            warned = false;
            last = Date.now();
            call('OnIdleTimeout', limit);
        } else if (left <= WARN) {
            warned = true;
            call('OnIdleWarning', left);
        }
    }

    function stop() {
        clearInterval(timer);
        events.forEach(e => document.removeEventListener(e, activity, true));
        ref = null;
        warned = false;
    }

    return {
        start(dotnetRef, seconds) {
            stop();
            ref = dotnetRef;
            limit = seconds;
            last = Date.now();
            events.forEach(e => document.addEventListener(e, activity, true));
            timer = setInterval(tick, 1000);
        },
        setLimit(seconds) { limit = seconds; activity(); },
        stop,
        hold() { holds++; activity(); },
        release() { holds = Math.max(0, holds - 1); activity(); }
    };
})();

// Keyboard-wedge scanners (PosMenu, MenuItems): a fast burst of keys ending in Enter is one
// code, handed to the latest watcher's OnBarcodeScanned. Typing by hand is slower and passes by.
window.BarcodeWatch = (() => {
    const GAP_MS = 50, MIN_LENGTH = 3;
    const watchers = new Map();
    let next = 1, buffer = '', lastKey = 0;

    function onKey(e) {
        const now = Date.now();
        if (now - lastKey > GAP_MS) buffer = '';
        lastKey = now;
        if (e.key === 'Enter') {
            if (buffer.length >= MIN_LENGTH && watchers.size > 0) {
                e.preventDefault();
                [...watchers.values()].pop().invokeMethodAsync('OnBarcodeScanned', buffer).catch(() => { });
            }
            buffer = '';
        } else if (e.key.length === 1) {
            buffer += e.key;
        }
    }

    return {
        start(dotnetRef) {
            if (watchers.size === 0) document.addEventListener('keydown', onKey, true);
            watchers.set(next, dotnetRef);
            return next++;
        },
        stop(token) {
            watchers.delete(token);
            if (watchers.size === 0) document.removeEventListener('keydown', onKey, true);
        }
    };
})();

// Order screen: window resizes re-measure the menu grid (PosMenu.OnViewportChanged).
let posMenuResize = null;
window.posMenuWatchResize = dotnetRef => {
    if (posMenuResize) window.removeEventListener('resize', posMenuResize);
    let pending = 0;
    const handler = () => {
        clearTimeout(pending);
        pending = setTimeout(() => dotnetRef.invokeMethodAsync('OnViewportChanged').catch(() => {
            window.removeEventListener('resize', handler);
        }), 100);
    };
    posMenuResize = handler;
    window.addEventListener('resize', handler);
};

// Order screen: the largest cell between the grid's --cell-min-* and --cell-max-* at which all
// sections fit (with a heading row each when there are several); failing that, the smallest
// cell, no headings and room kept for the pager. counts = buttons per section.
window.posMenuFit = (gridId, counts) => {
    const grid = document.getElementById(gridId);
    if (!grid) return null;
    const css = getComputedStyle(grid);
    const px = name => parseFloat(css.getPropertyValue(name)) || 0;
    const maxW = px('--cell-max-w'), maxH = px('--cell-max-h'), minW = px('--cell-min-w'), minH = px('--cell-min-h');
    const gap = px('--cell-gap'), headH = px('--head-h'), pagerH = px('--pager-h');
    const width = grid.clientWidth;
    // The pager, when shown, took its room from the grid; measure as if it were not there.
    const height = grid.clientHeight + (grid.parentElement.querySelector('.pos-menu-pager') ? pagerH : 0);
    const multi = counts.length > 1;

    const shape = (w, h, heads, room) => {
        const cols = Math.max(1, Math.floor((width + gap) / (w + gap)));
        const headRoom = heads ? counts.length * (headH + gap) : 0;
        const rows = Math.floor((room - headRoom + gap) / (h + gap));
        const needed = heads ? counts.reduce((n, c) => n + Math.ceil(c / cols), 0)
                             : Math.ceil(counts.reduce((n, c) => n + c, 0) / cols);
        return { cols, rows, cellW: Math.floor(w), cellH: Math.floor(h), fits: needed <= rows, showHeads: heads };
    };

    for (const heads of multi ? [true, false] : [false]) {
        for (let step = 20; step >= 0; step--) {
            const s = step / 20, fit = shape(minW + (maxW - minW) * s, minH + (maxH - minH) * s, heads, height);
            if (fit.fits && fit.rows > 0) return fit;
        }
    }
    return shape(minW, minH, false, height - pagerH);
};

// Receipts and tip slips as plain text through the print window.
window.printReceiptText = text => {
    const frame = document.createElement('iframe');
    frame.style.cssText = 'position:fixed;width:0;height:0;border:0;';
    document.body.appendChild(frame);
    const doc = frame.contentDocument;
    const pre = doc.createElement('pre');
    pre.style.cssText = 'font: 12px monospace; margin: 0;';
    pre.textContent = text;
    doc.body.appendChild(pre);
    frame.contentWindow.focus();
    frame.contentWindow.print();
    setTimeout(() => frame.remove(), 1000);
};
