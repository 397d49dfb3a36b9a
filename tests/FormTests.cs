/*
 * These are WinForms tests for MainForm, ConfirmForm and LibraryForm. All walks a control tree so
 * each test can find controls by type or text. Modal forms are run with ShowDialog and driven from
 * their Shown event or from a WinForms Timer, which both run on the UI thread. Closing the form
 * ends the modal loop so the assertions can run afterwards. The double-click test relies on the
 * xdotool program and an X display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace IxdaLio.Tests
{
    [Collection("agent")]
    public class FormTests
    {
        /// <summary>
        /// The walk is depth-first: each child is yielded before its own descendants, and c itself
        /// is left out.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (var y in All(x)) yield return y;
            }
        }

        [Fact]
        public void MainFormBindShowsARowPerQueuedItem()
        {
            // Demo mode keeps the engine from downloading anything for these catalog-less items.
            var engine = new Engine { Demo = true };
            using (var form = new MainForm(engine, new Catalog()))
            {
                engine.Enqueue(new List<CatalogItem> { new CatalogItem { id = "a", name = "Alpha" }, new CatalogItem { id = "b", name = "Beta" } });
                // Bind is called after Enqueue so the form reads a queue that already holds both
                // items. Cancel then stops the demo run.
                form.Bind();
                engine.Cancel();
                // Single requires exactly one FlowLayoutPanel in the form. It holds one row
                // control per queued item.
                var list = All(form).OfType<FlowLayoutPanel>().Single();
                Assert.Equal(2, list.Controls.Count);
                Assert.Contains(All(list), c => c.Text == "Beta");
            }
        }

        static bool Confirm(System.Action<ConfirmForm> act)
        {
            using (var dlg = new ConfirmForm(new List<CatalogItem> { new CatalogItem { id = "a", name = "Alpha" } }, true))
            {
                // The action runs once the dialog is visible and inside its modal loop. Accepted
                // is read only after ShowDialog returns.
                dlg.Shown += delegate { act(dlg); };
                dlg.ShowDialog();
                return dlg.Accepted;
            }
        }

        static Button ButtonOf(Form f, string text)
        {
            // Single fails if no button or more than one button has the text.
            return All(f).OfType<Button>().Single(b => b.Text == text);
        }

        [Fact]
        public void ConfirmIsAcceptedOnlyThroughItsOkButton()
        {
            Assert.True(Confirm(d => ButtonOf(d, "开始安装").PerformClick()));
            Assert.False(Confirm(d => ButtonOf(d, "取消").PerformClick()));
            // Closing the dialog without a button must leave it not accepted, just like the 取消
            // button.
            Assert.False(Confirm(d => d.Close()));
        }
    
        [Fact]
        public void LibraryDoubleClickTicksAndUnticksAnInstallableRow()
        {
            var cat = new Catalog();
            cat.Merge(new List<CatalogItem> { new CatalogItem { id = "7zip", name = "7-Zip", url = "https://a.example/7z.exe" } });
            var seen = new List<string>();
            using (var lib = new LibraryForm(cat, new AgentConfig(), null))
            {
                var lv = All(lib).OfType<ListView>().Single();
                var install = All(lib).OfType<Button>().Single(b => b.Text.StartsWith("安装选中"));
                // Each 800 ms tick first records the first row's checkbox state and the install
                // button's state, then sends a double-click. The third tick records and closes the
                // form, so seen gets three entries.
                var timer = new Timer { Interval = 800 };
                timer.Tick += delegate
                {
                    seen.Add(lv.Items[0].Checked + " " + install.Enabled);
                    if (seen.Count == 3) { timer.Stop(); lib.Close(); return; }
                    // A real double-click through X (Xvfb), so the ListView's own handling takes part.
                    var r = lv.Items[0].Bounds;
                    // The point is 60 px into the row, halfway down, turned into screen
                    // coordinates for xdotool. The clicks are handled once this tick returns to
                    // the message loop.
                    var p = lv.PointToScreen(new System.Drawing.Point(r.X + 60, r.Y + r.Height / 2));
                    System.Diagnostics.Process.Start("xdotool", "mousemove " + p.X + " " + p.Y + " click --repeat 2 --delay 80 1").WaitForExit();
                };
                lib.Shown += delegate { timer.Start(); };
                lib.ShowDialog();
            }
            // The expected states are unticked with the button disabled, ticked and enabled after
            // one double-click, and back again after the second.
            Assert.Equal(new[] { "False False", "True True", "False False" }, seen);
        }

        [Fact]
        public void LibraryMarksInstalledItemsAndSearches()
        {
            string name = "IxdaLio Test " + Guid.NewGuid().ToString("N");
            string key = StubServer.Uninstall + name;
            // A fake uninstall entry in HKCU carries the DisplayName that item "have" matches.
            using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("DisplayName", name);
            try
            {
                var cat = new Catalog();
                cat.Merge(new List<CatalogItem>
                {
                    new CatalogItem { id = "have", name = "Have", url = "https://a.example/h.exe", match = name },
                    new CatalogItem { id = "page", name = "Page", page = "https://a.example/" },
                });
                RegistryUtil.InstalledNames(); // warm, so the form's own scan finishes at once
                string status = null;
                int found = -1;
                bool tipInside = false;
                using (var lib = new LibraryForm(cat, new AgentConfig(), null))
                {
                    var lv = All(lib).OfType<ListView>().Single();
                    var timer = new Timer { Interval = 100 };
                    int ticks = 0;
                    timer.Tick += delegate
                    {
                        // The third column is the status column. The timer polls every 100 ms for
                        // up to 50 ticks (about 5 seconds) for the installed mark.
                        status = lv.Items[0].SubItems[2].Text;
                        if (status != "已安装" && ++ticks < 50) return;
                        timer.Stop();
                        // Typing into the only text box filters the list, and only "page" is
                        // expected to remain, so found is 1.
                        All(lib).OfType<TextBox>().Single().Text = "pag";
                        found = lv.Items.Count;
                        // The status tip is found as the only right-aligned label. The check is
                        // that it ends inside its parent's client area.
                        var tip = All(lib).OfType<Label>().Single(l => l.TextAlign == System.Drawing.ContentAlignment.MiddleRight);
                        tipInside = tip.Right <= tip.Parent.ClientSize.Width; // where 「刷新目录」 reports
                        lib.Close();
                    };
                    lib.Shown += delegate { timer.Start(); };
                    lib.ShowDialog();
                }
                Assert.Equal("已安装", status);
                Assert.Equal(1, found);
                Assert.True(tipInside);
            }
            finally
            {
                // The fake uninstall key is removed whether or not the assertions passed.
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }
    }
}
