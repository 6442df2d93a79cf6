// Browser helpers the host's components call through JS interop.
(function () {
    var themeKey = "sysadmintools.theme";
    var palette = null;

    function applyTheme(theme) {
        document.documentElement.setAttribute("data-theme", theme);
    }

    function currentTheme() {
        return localStorage.getItem(themeKey) === "dark" ? "dark" : "light";
    }

    function onKeyDown(e) {
        if ((e.ctrlKey || e.metaKey) && (e.key === "k" || e.key === "K")) {
            e.preventDefault();
            if (palette) palette.invokeMethodAsync("Toggle");
        }
    }

    applyTheme(currentTheme());

    window.sysadmintools = {
        registerCommandPalette: function (dotNetRef) {
            palette = dotNetRef;
            document.addEventListener("keydown", onKeyDown);
        },
        unregisterCommandPalette: function () {
            palette = null;
            document.removeEventListener("keydown", onKeyDown);
        },
        openCommandPalette: function () {
            if (palette) palette.invokeMethodAsync("Toggle");
        },
        getTheme: function () {
            return currentTheme();
        },
        toggleTheme: function () {
            var theme = currentTheme() === "dark" ? "light" : "dark";
            localStorage.setItem(themeKey, theme);
            applyTheme(theme);
            return theme;
        },
        download: function (bytes, filename, mime) {
            var url = URL.createObjectURL(new Blob([bytes], { type: mime }));
            var link = document.createElement("a");
            link.href = url;
            link.download = filename;
            document.body.appendChild(link);
            link.click();
            link.remove();
            URL.revokeObjectURL(url);
        }
    };
})();
