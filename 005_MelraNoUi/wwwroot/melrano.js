// Page helpers called by the Blazor UI through IJSRuntime ("melrano.*").
window.melrano = (() => {
    const byId = id => document.getElementById(id);
    let themeTimer = null;

    // "auto" follows the clock: dark from 20:00 to 7:00, checked every minute.
    function setTheme(theme) {
        clearInterval(themeTimer);
        const apply = t => { document.documentElement.dataset.theme = t; };
        if (theme !== "auto") { apply(theme === "dark" ? "dark" : "light"); return; }
        const tick = () => { const h = new Date().getHours(); apply(h >= 20 || h < 7 ? "dark" : "light"); };
        tick();
        themeTimer = setInterval(tick, 60000);
    }

    // Ctrl+B (Cmd+B) pins or unpins the sidebar.
    function registerPinShortcut(dotnet) {
        document.addEventListener("keydown", e => {
            if ((e.ctrlKey || e.metaKey) && !e.altKey && !e.shiftKey && e.key.toLowerCase() === "b") {
                e.preventDefault();
                dotnet.invokeMethodAsync("TogglePinFromJs");
            }
        });
    }

    // Shows the shortcut hint once per browser profile, while the sidebar is not pinned.
    function maybePinHint(pinned) {
        const hint = byId("pinHint");
        if (pinned || !hint || localStorage.getItem("melrano.pinHintSeen")) return;
        localStorage.setItem("melrano.pinHintSeen", "1");
        hint.classList.add("show");
        setTimeout(() => hint.classList.remove("show"), 6000);
    }

    // Dragging #logResizeHandle sets the drawer width (--log-w); the drawer may come and go,
    // so the listener is delegated from the document.
    function enableLogResize(dotnet) {
        document.addEventListener("pointerdown", e => {
            const drawer = byId("logDrawer");
            if (e.target.id !== "logResizeHandle" || !drawer) return;
            e.preventDefault();
            const width = x => Math.min(760, Math.max(280, Math.round(window.innerWidth - x)));
            const move = ev => drawer.style.setProperty("--log-w", width(ev.clientX) + "px");
            const up = ev => {
                document.removeEventListener("pointermove", move);
                document.removeEventListener("pointerup", up);
                dotnet.invokeMethodAsync("SaveLogWidthFromJs", width(ev.clientX));
            };
            document.addEventListener("pointermove", move);
            document.addEventListener("pointerup", up);
        });
    }

    const copyText = text => navigator.clipboard.writeText(text);

    function scrollToId(id) {
        byId(id)?.scrollIntoView({ behavior: "smooth", block: "start" });
    }

    // The textarea grows with its text up to maxPx, then scrolls.
    function autoGrow(id, maxPx) {
        const el = byId(id);
        if (!el || el.dataset.autoGrow) return;
        el.dataset.autoGrow = "1";
        const fit = () => {
            el.style.height = "auto";
            el.style.height = Math.min(el.scrollHeight, maxPx) + "px";
            el.style.overflowY = el.scrollHeight > maxPx ? "auto" : "hidden";
        };
        el.addEventListener("input", fit);
        fit();
    }

    function resetGrow(id) {
        const el = byId(id);
        if (el) { el.style.height = ""; el.style.overflowY = ""; }
    }

    function scrollToLast(id) {
        byId(id)?.lastElementChild?.scrollIntoView({ behavior: "smooth", block: "start" });
    }

    return { setTheme, registerPinShortcut, maybePinHint, enableLogResize, copyText, scrollToId, autoGrow, resetGrow, scrollToLast };
})();
