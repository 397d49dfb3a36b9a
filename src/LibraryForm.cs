/*
 * Shows the items of a Catalog in a checkbox list, filtered by a search text and a category, and
 * passes the confirmed picks to the onInstall callback. Fill rebuilds every row from _catalog.All
 * whenever the search text, category, catalog or installed-name set changes. Checked ids live in
 * _checked rather than in the rows, so they survive rebuilds and filtering. _filling mutes the
 * ItemChecked handler while code, not the user, sets checkboxes. Two thread-pool jobs
 * (installed-name lookup on Load, catalog refresh on demand) hand their results back to the UI
 * thread with BeginInvoke before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace IxdaLio
{
    // 软件库：列表视图，带「已安装」状态，支持多选后批量静默安装。
    public class LibraryForm : Form
    {
        private readonly Catalog _catalog;
        private readonly AgentConfig _cfg;
        /// <summary>
        /// Receives the confirmed items in DoInstall; when null, DoInstall only clears the
        /// selection and closes the form.
        /// </summary>
        private readonly Action<List<CatalogItem>> _onInstall;

        private TextBox _q;
        private ComboBox _cat;
        private ListView _lv;
        private Label _stat;
        private Label _tip;
        private Button _btnRefresh;
        private Button _btnInstall;
        /// <summary>
        /// True while Fill, CheckAll or UncheckAll set row checkboxes, so OnCheck ignores the
        /// ItemChecked events those assignments raise instead of editing _checked twice or wrongly.
        /// </summary>
        private bool _filling;
        /// <summary>
        /// Case-insensitive set of checked catalog ids and the single source of selection state,
        /// including ids whose rows the current filter hides; Fill copies it back onto each row it
        /// creates.
        /// </summary>
        private readonly HashSet<string> _checked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts empty, so no item reads as installed until the background lookup finishes; that
        /// lookup replaces the whole set on the UI thread rather than adding to it.
        /// </summary>
        private HashSet<string> _installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public LibraryForm(Catalog catalog, AgentConfig cfg, Action<List<CatalogItem>> onInstall)
        {
            _catalog = catalog;
            _cfg = cfg;
            _onInstall = onInstall;

            Text = "lannotor · 软件库";
            ClientSize = new Size(780, 590);
            MinimumSize = new Size(700, 480);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);
            DoubleBuffered = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // ---- 顶栏 ----
            Panel head = new Panel();
            head.Dock = DockStyle.Top;
            head.Height = 76;
            head.BackColor = Color.FromArgb(14, 27, 44);
            Label b = new Label();
            b.Text = "软件库";
            b.ForeColor = Color.White;
            b.Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold);
            b.AutoSize = true;
            b.Location = new Point(20, 13);
            head.Controls.Add(b);
            Label h = new Label();
            h.Text = "勾选需要的软件，点「安装选中」批量静默安装；安装包全部来自厂商官方服务器";
            h.ForeColor = Color.FromArgb(143, 168, 200);
            h.AutoSize = true;
            h.Location = new Point(21, 46);
            head.Controls.Add(h);

            // ---- 搜索栏 ----
            Panel bar = new Panel();
            bar.Dock = DockStyle.Top;
            bar.Height = 54;
            bar.Width = ClientSize.Width; // 先定宽，右锚定的 _tip 才按窗口宽度排布
            bar.BackColor = Color.FromArgb(247, 249, 252);
            Label lq = new Label();
            lq.Text = "搜索";
            lq.AutoSize = true;
            lq.ForeColor = Color.FromArgb(107, 122, 144);
            lq.Location = new Point(20, 19);
            bar.Controls.Add(lq);
            _q = new TextBox();
            _q.Location = new Point(58, 15);
            _q.Width = 210;
            _q.BorderStyle = BorderStyle.FixedSingle;
            // Every keystroke rebuilds the whole list from the catalog.
            _q.TextChanged += (s, e) => Fill();
            bar.Controls.Add(_q);

            Label lc = new Label();
            lc.Text = "分类";
            lc.AutoSize = true;
            lc.ForeColor = Color.FromArgb(107, 122, 144);
            lc.Location = new Point(286, 19);
            bar.Controls.Add(lc);
            _cat = new ComboBox();
            _cat.DropDownStyle = ComboBoxStyle.DropDownList;
            _cat.Location = new Point(324, 14);
            _cat.Width = 132;
            // LoadCategories sets SelectedIndex, which also raises this event, so Fill runs there
            // as well as in its explicit calls.
            _cat.SelectedIndexChanged += (s, e) => Fill();
            bar.Controls.Add(_cat);

            _btnRefresh = new Button();
            _btnRefresh.Text = "刷新目录";
            _btnRefresh.Size = new Size(92, 28);
            _btnRefresh.Location = new Point(470, 13);
            _btnRefresh.FlatStyle = FlatStyle.Flat;
            _btnRefresh.Click += (s, e) => DoRefresh();
            bar.Controls.Add(_btnRefresh);

            _tip = new Label();
            _tip.AutoSize = false;
            _tip.Width = 190;
            _tip.Height = 20;
            _tip.TextAlign = ContentAlignment.MiddleRight;
            _tip.Location = new Point(572, 17);
            // The right anchor keeps the tip against the bar's right edge when the window widens;
            // this relies on the bar width set above.
            _tip.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _tip.ForeColor = Color.FromArgb(107, 122, 144);
            bar.Controls.Add(_tip);

            // ---- 列表 ----
            _lv = new ListView();
            _lv.Dock = DockStyle.Fill;
            _lv.View = View.Details;
            _lv.CheckBoxes = true;
            _lv.FullRowSelect = true;
            _lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            _lv.HideSelection = false;
            _lv.BorderStyle = BorderStyle.None;
            _lv.Columns.Add("软件", 250);
            _lv.Columns.Add("分类", 90);
            _lv.Columns.Add("状态", 110);
            _lv.Columns.Add("说明", 290);
            _lv.ItemChecked += (s, e) => OnCheck(e);
            _lv.DoubleClick += (s, e) => OpenPage();
            // Keeps the name and note columns sized to the list's current width.
            _lv.Resize += (s, e) => FitColumns();
            _lv.Padding = new Padding(0);

            // ---- 底栏 ----
            Panel foot = new Panel();
            foot.Dock = DockStyle.Bottom;
            foot.Height = 62;
            foot.BackColor = Color.FromArgb(247, 249, 252);

            _stat = new Label();
            _stat.AutoSize = false;
            _stat.Width = 300;
            _stat.Height = 22;
            _stat.Location = new Point(20, 21);
            _stat.ForeColor = Color.FromArgb(55, 65, 81);
            foot.Controls.Add(_stat);

            Button all = new Button();
            all.Text = "全选可安装";
            all.Size = new Size(102, 32);
            all.Location = new Point(330, 16);
            all.FlatStyle = FlatStyle.Flat;
            all.Click += (s, e) => CheckAll();
            foot.Controls.Add(all);

            Button none = new Button();
            none.Text = "清空";
            none.Size = new Size(64, 32);
            none.Location = new Point(438, 16);
            none.FlatStyle = FlatStyle.Flat;
            none.Click += (s, e) => UncheckAll();
            foot.Controls.Add(none);

            _btnInstall = new Button();
            _btnInstall.Text = "安装选中";
            _btnInstall.Size = new Size(118, 32);
            _btnInstall.Location = new Point(514, 16);
            _btnInstall.BackColor = Color.FromArgb(22, 104, 255);
            _btnInstall.ForeColor = Color.White;
            _btnInstall.FlatStyle = FlatStyle.Flat;
            _btnInstall.FlatAppearance.BorderSize = 0;
            _btnInstall.Click += (s, e) => DoInstall();
            foot.Controls.Add(_btnInstall);

            Button close = new Button();
            close.Text = "关闭";
            close.Size = new Size(80, 32);
            close.Location = new Point(642, 16);
            close.FlatStyle = FlatStyle.Flat;
            close.Click += (s, e) => Close();
            foot.Controls.Add(close);

            // Docking is laid out from the last-added control backwards, so head takes the top
            // edge first, bar sits below it, foot takes the bottom, and _lv, added first, fills
            // what is left.
            Controls.Add(_lv);
            Controls.Add(foot);
            Controls.Add(bar);
            Controls.Add(head);

            // Esc clicks the close button.
            CancelButton = close;

            LoadCategories();
            Fill();

            // 后台核对“已安装”状态；窗口句柄建好（Load）后才开始，BeginInvoke 才能送达
            Load += (s, e) => ThreadPool.QueueUserWorkItem(delegate
            {
                HashSet<string> names;
                // Any failure of the lookup leaves an empty set, so items with a url simply keep
                // showing as installable.
                try { names = RegistryUtil.InstalledNames(); } catch { names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
                try
                {
                    // If the form has already been closed, BeginInvoke throws and the catch drops
                    // the result.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        _installed = names;
                        Fill();
                    });
                }
                catch { }
            });
        }

        // ---------- 分类 ----------
        private void LoadCategories()
        {
            // Index 0 is always the "all" entry, which Fill reads as no category filter.
            // Categories keep first-seen catalog order; List.Contains compares case-sensitively,
            // so "Tools" and "tools" both appear even though Fill matches categories
            // case-insensitively. Null or empty categories are skipped.
            _cat.Items.Clear();
            _cat.Items.Add("全部");
            List<string> cats = new List<string>();
            foreach (CatalogItem it in _catalog.All)
            {
                if (!string.IsNullOrEmpty(it.category) && !cats.Contains(it.category)) cats.Add(it.category);
            }
            foreach (string c in cats) _cat.Items.Add(c);
            // Resets the filter to "all", so a catalog refresh discards the user's category
            // choice.
            _cat.SelectedIndex = 0;
        }

        // ---------- 填充 ----------
        private static bool Hit(CatalogItem it, string q)
        {
            // Case-insensitive substring search over name, publisher, id and note, returning on
            // the first hit and skipping null or empty fields; for example, q "zip" matches the
            // name "7-Zip".
            if (!string.IsNullOrEmpty(it.name) && it.name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (!string.IsNullOrEmpty(it.publisher) && it.publisher.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (!string.IsNullOrEmpty(it.id) && it.id.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (!string.IsNullOrEmpty(it.note) && it.note.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static string Short(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            // Line breaks become spaces before the cut; an 80-character note with n = 70 shows its
            // first 70 characters plus "…".
            return s.Length > n ? s.Substring(0, n) + "…" : s;
        }

        private string StatusText(CatalogItem it)
        {
            // A missing url takes precedence, so such an item never shows as installed even when
            // it is; otherwise its match value is checked against the current _installed set.
            if (string.IsNullOrEmpty(it.url)) return "仅官网下载";
            if (RegistryUtil.IsInstalled(it.match, _installed)) return "已安装";
            return "可一键安装";
        }

        private void Fill()
        {
            // Guards calls that arrive before the constructor has created all three controls.
            if (_lv == null || _cat == null || _q == null) return;
            int scroll = 0;
            // Remembers the index of the top visible row. It indexes the old filtered list, so
            // after a filter change it lands on whichever row now has that index.
            if (_lv.Items.Count > 0) scroll = _lv.TopItem == null ? 0 : _lv.TopItem.Index;

            // Set before rows are cleared and re-added so that assigning li.Checked below does not
            // reach OnCheck.
            _filling = true;
            try
            {
                _lv.BeginUpdate();
                _lv.Items.Clear();

                string q = _q.Text.Trim();
                // SelectedIndex 0 ("all") or -1 (nothing selected) both mean no category filter.
                string cat = _cat.SelectedIndex <= 0 ? "" : Convert.ToString(_cat.SelectedItem);

                // Sorts a copy so _catalog.All keeps its own order; null names sort as empty
                // strings under current-culture rules.
                List<CatalogItem> src = new List<CatalogItem>(_catalog.All);
                src.Sort(delegate(CatalogItem a, CatalogItem b)
                {
                    return string.Compare(a.name ?? "", b.name ?? "", StringComparison.CurrentCulture);
                });

                int shown = 0;
                foreach (CatalogItem it in src)
                {
                    if (cat.Length > 0 && !string.Equals(it.category, cat, StringComparison.OrdinalIgnoreCase)) continue;
                    if (q.Length > 0 && !Hit(it, q)) continue;
                    // Falls back to the id when the name is null; the sub-items follow the column
                    // order set in the constructor.
                    ListViewItem li = new ListViewItem(it.name ?? it.id);
                    li.SubItems.Add(it.category ?? "");
                    li.SubItems.Add(StatusText(it));
                    li.SubItems.Add(Short(it.note, 70));
                    // OnCheck, CheckAll and OpenPage read the CatalogItem back from Tag.
                    li.Tag = it;
                    li.Checked = _checked.Contains(it.id);
                    // Rows without a url are greyed out, matching their download-only status.
                    li.ForeColor = string.IsNullOrEmpty(it.url) ? Color.FromArgb(148, 163, 184) : Color.FromArgb(17, 24, 39);
                    _lv.Items.Add(li);
                    shown++;
                }
                _lv.EndUpdate();
                // Index 0 needs no scrolling, and an index past the new row count is dropped.
                if (scroll > 0 && scroll < _lv.Items.Count) _lv.EnsureVisible(scroll);
                // Stores the visible row count for UpdateStat.
                _lv.Tag = shown;
            }
            finally
            {
                _filling = false;
            }
            FitColumns();
            UpdateStat();
        }

        private void FitColumns()
        {
            try
            {
                // The two middle columns are fixed at 90 and 110, totalling 200. With width 780:
                // 780 − 230 = 550, giving 253 for the name and 297 for the note. With width 500
                // the result 270 is raised to 300, giving 138 and 162, and the list scrolls
                // sideways. Errors are swallowed.
                int w = _lv.ClientSize.Width;
                int name = w - 200 - 30;
                if (name < 300) name = 300;
                _lv.Columns[0].Width = (int)(name * 0.46);
                _lv.Columns[3].Width = name - _lv.Columns[0].Width;
            }
            catch { }
        }

        // ---------- 勾选 ----------
        private void OnCheck(ItemCheckedEventArgs e)
        {
            // Ignores checkbox changes made by Fill, CheckAll or UncheckAll.
            if (_filling) return;
            CatalogItem it = e.Item.Tag as CatalogItem;
            if (it == null) return;
            if (e.Item.Checked) _checked.Add(it.id);
            else _checked.Remove(it.id);
            UpdateStat();
        }

        private void UpdateStat()
        {
            // Counts over the whole catalog rather than the visible rows, so checked items hidden
            // by the filter are still counted. For example, three checked ids, one without a url,
            // give sel 3 and selInst 2, and the button reads "安装选中 (2)".
            int total = _catalog.All.Count;
            int installable = 0;
            foreach (CatalogItem it in _catalog.All) if (!string.IsNullOrEmpty(it.url)) installable++;
            int sel = 0, selInst = 0;
            foreach (CatalogItem it in _catalog.All)
            {
                if (!_checked.Contains(it.id)) continue;
                sel++;
                if (!string.IsNullOrEmpty(it.url)) selInst++;
            }
            // Uses the count Fill stored, falling back to the current row count when Tag is still
            // unset.
            int shown = _lv.Tag == null ? _lv.Items.Count : (int)_lv.Tag;
            _stat.Text = "共 " + total + " 款 · 可一键安装 " + installable + " 款 · 当前显示 " + shown + " 款 · 已选 " + sel + " 款（可安装 " + selInst + "）";
            _btnInstall.Text = selInst > 0 ? ("安装选中 (" + selInst + ")") : "安装选中";
            // Install is possible only when at least one checked item has a url.
            _btnInstall.Enabled = selInst > 0;
        }

        private void CheckAll()
        {
            _filling = true;
            try
            {
                // Only rows the current filter shows, and only those with a url, are checked;
                // hidden items are left as they were.
                foreach (ListViewItem li in _lv.Items)
                {
                    CatalogItem it = li.Tag as CatalogItem;
                    if (it == null || string.IsNullOrEmpty(it.url)) continue;
                    li.Checked = true;
                    _checked.Add(it.id);
                }
            }
            finally
            {
                _filling = false;
            }
            UpdateStat();
        }

        private void UncheckAll()
        {
            _filling = true;
            try
            {
                // Unlike CheckAll, this also forgets ids hidden by the current filter, because the
                // whole set is cleared.
                foreach (ListViewItem li in _lv.Items) li.Checked = false;
                _checked.Clear();
            }
            finally
            {
                _filling = false;
            }
            UpdateStat();
        }

        private void OpenPage()
        {
            // Uses the first selected row.
            if (_lv.SelectedItems.Count == 0) return;
            CatalogItem it = _lv.SelectedItems[0].Tag as CatalogItem;
            if (it == null) return;
            // 可安装的双击切换勾选；没有直链的软件才打开官网页面
            if (!string.IsNullOrEmpty(it.url)) return;
            string u = it.page;
            // An empty page falls back to a fixed default address.
            if (string.IsNullOrEmpty(u)) u = "https://install.example/";
            Uri uri;
            // Only absolute http or https addresses go to Process.Start; anything else is ignored
            // without a message, and start failures are swallowed.
            if (!Uri.TryCreate(u.Trim(), UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
            try { Process.Start(uri.AbsoluteUri); } catch { }
        }

        // ---------- 刷新目录 ----------
        private void DoRefresh()
        {
            // Stays disabled until the UI-thread callback re-enables it, so refreshes cannot
            // overlap.
            _btnRefresh.Enabled = false;
            _tip.Text = "正在同步目录…";
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Runs off the UI thread; a result of zero or more is shown as a synced count, and
                // a negative one as a failure in which the local catalog is kept.
                int n = Catalog.RefreshRemote(_catalog, _cfg, 6000);
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        _btnRefresh.Enabled = true;
                        _tip.Text = n >= 0 ? ("已同步 " + n + " 款") : "同步失败，用本地目录";
                        // LoadCategories also triggers Fill through SelectedIndexChanged, so the
                        // list is rebuilt twice here.
                        LoadCategories();
                        Fill();
                    });
                }
                catch { }
            });
        }

        // ---------- 安装 ----------
        private void DoInstall()
        {
            List<CatalogItem> pick = new List<CatalogItem>();
            List<string> skipped = new List<string>();
            // Walks the catalog order, not the sorted display order, and includes checked items
            // that are hidden by the filter.
            foreach (CatalogItem it in _catalog.All)
            {
                if (!_checked.Contains(it.id)) continue;
                // Checked items without a url are only reported, never passed on.
                if (string.IsNullOrEmpty(it.url)) { skipped.Add(it.name ?? it.id); continue; }
                pick.Add(it);
            }
            if (pick.Count == 0)
            {
                // The message distinguishes "everything checked lacks a url" from "nothing
                // checked".
                MessageBox.Show(this, skipped.Count > 0
                    ? "选中的软件都没有官方直链。\r\n双击该行可以打开官网手动下载。"
                    : "请先勾选要安装的软件。", "lannotor · 软件库", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("即将安装 ").Append(pick.Count).Append(" 款软件：\r\n\r\n");
            // Lists at most eight names; with 11 picks it shows eight names, then a line giving
            // the total of 11.
            int m = Math.Min(pick.Count, 8);
            for (int j = 0; j < m; j++) sb.Append("· ").Append(pick[j].name).Append("\r\n");
            if (pick.Count > m) sb.Append("… 等共 ").Append(pick.Count).Append(" 款\r\n");
            if (skipped.Count > 0) sb.Append("\r\n另有 ").Append(skipped.Count).Append(" 款没有官方直链，将跳过（可双击打开官网）。\r\n");
            sb.Append("\r\n安装包均来自软件厂商官方服务器，安装过程可随时取消。");
            // Any answer other than OK returns with the selection untouched.
            if (MessageBox.Show(this, sb.ToString(), "确认安装", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // Selection is cleared and the form closed before the callback runs; pick is a fresh
            // list, so clearing _checked does not affect it.
            _checked.Clear();
            Close();
            if (_onInstall != null) _onInstall(pick);
        }
    }
}
