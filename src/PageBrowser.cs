/*
 * A secondary web browser placed inside the main window: a WebView2 under an address box with
 * back, forward, reload and open-externally buttons. Every navigation, popup and external open
 * must pass Allowed, which accepts only absolute http or https addresses without user info. The
 * first Action call creates the WebView2. Action then either navigates, reports "show", or runs
 * one page script that reads text, lists visible controls, or clicks or fills a control by its
 * index.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lanravik {
    internal class PageBrowser : Form {
        /// <summary>
        /// Holds the single initialization task, so repeated Action calls await the same setup
        /// instead of starting another.
        /// </summary>
        Task init;
        readonly WebView2 w = new WebView2 { Dock = DockStyle.Fill };
        readonly TextBox addr = new TextBox { Dock = DockStyle.Fill };
        public PageBrowser() {
            Text = "Lanravik 浏览器";
            Width = 1040;
            Height = 760;
            var bar = new Panel { Dock = DockStyle.Top, Height = 32 };
            Controls.Add(w);
            Controls.Add(bar);
            bar.Controls.Add(addr);
            foreach (var text in new[] { "↗", "刷新", "→", "←" }) {
                var b = new Button { Text = text, Dock = DockStyle.Right, Width = 48 };
                bar.Controls.Add(b);
                b.Click += (s, e) => {
                    if (w.CoreWebView2 == null) return;
                    if (text == "←" && w.CanGoBack) w.GoBack();
                    if (text == "→" && w.CanGoForward) w.GoForward();
                    if (text == "刷新") w.Reload();
                    // Opens the current page in the default browser only if its address passes
                    // Allowed.
                    if (text == "↗" && Allowed(w.Source?.AbsoluteUri)) Core.Open(w.Source.AbsoluteUri);
                };
            }
            addr.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { var t = addr.Text.Contains("://") ? addr.Text : "https://" + addr.Text; if (Allowed(t)) w.CoreWebView2?.Navigate(t); e.SuppressKeyPress = true; } };
        }
        static bool Allowed(string s) => Uri.TryCreate(s, UriKind.Absolute, out var u) && u.UserInfo == "" && (u.Scheme == "http" || u.Scheme == "https");
        async Task Init() {
            // Uses its own profile folder, separate from the main page's WebView folder.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Core.Root, "Browser"));
            await w.EnsureCoreWebView2Async(env);
            // Web messages are turned off, so pages loaded here cannot post to the host.
            w.CoreWebView2.Settings.IsWebMessageEnabled = false;
            w.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            w.CoreWebView2.NavigationStarting += (s, e) => { if (!Allowed(e.Uri)) e.Cancel = true; };
            // Popups never open new windows; an allowed target loads in this same view.
            w.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; if (Allowed(e.Uri)) w.CoreWebView2.Navigate(e.Uri); };
            w.SourceChanged += (s, e) => addr.Text = w.Source?.AbsoluteUri;
        }
        public async Task<object> Action(Dictionary<string, object> d) {
            // Waits for initialization before any op, so CoreWebView2 is never null below.
            await (init ?? (init = Init()));
            var op = Core.S(d, "op");
            if (op == "navigate") {
                var u = Core.S(d, "url");
                if (!Allowed(u)) throw new Exception("请输入 HTTP 或 HTTPS 地址");
                w.CoreWebView2.Navigate(u);
                return u;
            }
            if (op == "show") return true;
            // Candidate controls are visible links, buttons, non-password inputs, textareas,
            // selects and role=button elements. "read" returns up to 32,000 characters of body
            // text, and "inspect" returns up to 300 index, tag and label entries, each label cut
            // to 100 characters. Click and fill take an index into the same list, rebuilt on each
            // call, so page changes after an inspect can shift the indexes. Fill fires a bubbling
            // input event, and unknown ops return false.
            return await w.ExecuteScriptAsync("((a)=>{let els=[...document.querySelectorAll('a[href],button,input:not([type=password]),textarea,select,[role=button]')].filter(e=>e.getClientRects().length);if(a.op==='read')return document.body.innerText.slice(0,32000);if(a.op==='inspect')return els.slice(0,300).map((e,i)=>[i,e.tagName,(e.innerText||e.placeholder||e.getAttribute('aria-label')||'').slice(0,100)]);let e=els[Number(a.control)];if(!e)throw Error('控件不存在');if(a.op==='click')e.click();else if(a.op==='fill'&&e.matches('input:not([type=password]),textarea')){e.value=a.text;e.dispatchEvent(new Event('input',{bubbles:true}));}else return false;return true})(" + Core.Json(d) + ")");
        }
    }
}
