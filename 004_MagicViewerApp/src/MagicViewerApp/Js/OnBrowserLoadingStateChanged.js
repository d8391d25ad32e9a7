// ページのタイトルと onTabSelecting を定義しているかを返す（MainForm の NavigationCompleted で読む）
(function () {
    return JSON.stringify({
        title: document.title,
        has_tab_selecting_event: typeof onTabSelecting === 'function'
    });
})();
