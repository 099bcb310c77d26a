/*
 * Builds the window and supplies an ordered self-test that drives the launcher's web page through
 * WebView2. The constructor hooks the load, closing and closed events, and on close it disposes
 * _core before closing the file log. SelfTestSteps returns a list of async steps. Each step runs a
 * script in the page and then awaits waitJs on a JavaScript condition. The steps must run in
 * sequence, because later ones rely on the account list and popup state that earlier ones leave
 * behind.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using JalsaRen.Launcher.Bridge;
using JalsaRen.Launcher.Services;
using Microsoft.Web.WebView2.Core;
using DragEventArgs = System.Windows.DragEventArgs;
using ClipboardDataFormats = System.Windows.DataFormats;
using MessageBox = System.Windows.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace JalsaRen.Launcher;

public partial class MainWindow : Window, IWindowHost
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closing += OnClosing;
        // Teardown runs only after the window has closed, and it disposes _core before shutting
        // the log sink.
        Closed += (_, _) =>
        {
            _core.Dispose();
            FileLogSink.Close();
        };
    }

    private static IReadOnlyList<Func<Task>> SelfTestSteps(
        CoreWebView2 core,
        Func<string, int, Task> waitJs,
        Func<string, string, Task> shot,
        string dir)
    {
        return new Func<Task>[]
        {
            async () =>
            {
                // Bridge.call settles after ExecuteScriptAsync has already returned, so the result
                // is parked in window.__t and polled. Resetting __t to null first stops a value
                // left over from a previous step from satisfying the wait. With newReplies 0 and 4
                // items the string becomes '0:4'. A rejection stores the error code instead, which
                // never matches.
                await core.ExecuteScriptAsync("window.__t = null; Bridge.call('support.list').then((r) => window.__t = r.newReplies + ':' + r.items.length, (e) => window.__t = e.code)");
                await waitJs("window.__t === '0:4'", 5000);
            },
            async () =>
            {
                await core.ExecuteScriptAsync("window.__t = null; Bridge.call('support.seen', {no: 1}).then(() => window.__t = 'ok', (e) => window.__t = e.code)");
                // Passes only when the call rejects with ticket_not_found for ticket 1.
                await waitJs("window.__t === 'ticket_not_found'", 5000);
            },
            async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('tab-news').click()");
                await waitJs("document.getElementById('support-pane').hidden && document.querySelectorAll('#news-list .news-item').length > 0", 3000);
            },
            async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('acc-current').click()");
                await waitJs("!document.getElementById('acc-pop').hidden && document.querySelectorAll('#acc-list .acc-row').length === 2", 5000);
            },
            async () =>
            {
                // Submits a label containing '!' and waits for any non-blank error text. The
                // new-account form is left open for the next step.
                await core.ExecuteScriptAsync("(() => { document.getElementById('acc-new-btn').click();\r\n  document.getElementById('acc-new-label').value = 'bad!label';\r\n  document.getElementById('acc-new-create').click(); })()");
                await waitJs("document.getElementById('acc-error').textContent.trim().length > 0", 5000);
            },
            async () =>
            {
                // Reuses the form left open by the previous step. Success shows as a third row and
                // as the new label becoming the current account name.
                await core.ExecuteScriptAsync("(() => { document.getElementById('acc-new-label').value = 'Новичок';\r\n  document.getElementById('acc-new-create').click(); })()");
                await waitJs("document.querySelectorAll('#acc-list .acc-row').length === 3", 5000);
                await waitJs("document.getElementById('acc-current-name').textContent === 'Новичок'", 5000);
            },
            async () =>
            {
                // Index 2 is the row created by the previous step.
                await core.ExecuteScriptAsync("document.querySelectorAll('#acc-list .acc-row')[2].querySelector('.acc-edit').click()");
                await waitJs("document.activeElement && document.activeElement.id === 'acc-edit-input'", 3000);
                await core.ExecuteScriptAsync("(() => { const i = document.getElementById('acc-edit-input'); i.value = 'Твинк лучник'; i.form.requestSubmit(); })()");
                await waitJs("document.querySelectorAll('#acc-list .acc-row')[2].textContent.includes('Твинк лучник')", 5000);
            },
            async () =>
            {
                // Picking row 1 must both close the popup and make that account current.
                await core.ExecuteScriptAsync("document.querySelectorAll('#acc-list .acc-row')[1].querySelector('.acc-row-main').click()");
                await waitJs("document.getElementById('acc-pop').hidden && document.getElementById('acc-current-name').textContent === 'Аккаунт 2'", 5000);
            },
            async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('btn-play').click()");
                // This step gets the largest limit passed to waitJs, and it passes only once the
                // button's data-state reads started.
                await waitJs("document.getElementById('btn-play').dataset.state === 'started'", 15000);
            },
            async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('acc-current').click()");
                await waitJs("!document.getElementById('acc-pop').hidden", 3000);
                // The popup is captured while it is open, and the second click then toggles it
                // closed again.
                await shot(dir, "08-play-second-ru");
                await core.ExecuteScriptAsync("document.getElementById('acc-current').click()");
            },
        };
    }
}
