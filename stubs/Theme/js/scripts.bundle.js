// Stand-in for the admin theme's script bundle (scripts.bundle.js, with its KT* components), which
// cannot be had here. The layout draws its own menu popup, so each component's init is a no-op.
(() => {
    const noop = { init() { } };
    for (const name of ['KTMenu', 'KTDrawer', 'KTScroll', 'KTApp', 'KTAppSidebar'])
        window[name] = noop;
})();
