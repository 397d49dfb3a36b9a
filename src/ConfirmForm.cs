/*
 * Builds the dialog that confirms an install: a dark header shows the item count and a note that
 * depends on the demo flag, a scrolling list in the middle shows the items, and a footer holds the
 * start and cancel buttons. The caller reads Accepted after the form closes. It is true only after
 * the start button is clicked. Cancel sets it back to false, and closing the window any other way
 * leaves the bool at its default of false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace IxdaLio
{
    public class ConfirmForm : Form
    {
        public bool Accepted;

        public ConfirmForm(List<CatalogItem> list, bool demo)
        {
            Text = "确认安装";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false;
            // The height grows by 27 px for each item, up to 10 items, on top of a 178 px base,
            // and is then clamped to 330..560. For example, 3 items give 259, which is raised to
            // 330, and 10 items give 448. Longer lists stay at 448 and scroll.
            int rows = Math.Min(list.Count, 10);
            int h = 178 + rows * 27;
            if (h < 330) h = 330;
            if (h > 560) h = 560;
            ClientSize = new Size(460, h);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);

            var head = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = ColorTranslator.FromHtml("#0E1B2C") };
            head.Controls.Add(new Label
            {
                Text = "即将安装 " + list.Count + " 款软件",
                ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold),
                AutoSize = true, Location = new Point(20, 14)
            });
            head.Controls.Add(new Label
            {
                Text = demo ? "演示模式：不会真正下载和安装任何软件" : "所有安装包均来自软件厂商官方服务器",
                ForeColor = ColorTranslator.FromHtml("#8FA8C8"), AutoSize = true,
                Location = new Point(21, 44)
            });

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Padding = new Padding(20, 12, 20, 12)
            };
            // The publisher is appended after three spaces only when it is present, giving "• name
            // publisher"; otherwise the line is just "• name".
            foreach (var it in list) flow.Controls.Add(new Label
            {
                Text = "• " + it.name + (string.IsNullOrEmpty(it.publisher) ? "" : "   " + it.publisher),
                AutoSize = true, Margin = new Padding(0, 5, 0, 5),
                ForeColor = ColorTranslator.FromHtml("#1F2937")
            });

            var btm = new Panel { Dock = DockStyle.Bottom, Height = 78, BackColor = ColorTranslator.FromHtml("#F7F9FC") };
            btm.Controls.Add(new Label
            {
                Text = "安装过程中请勿关机；可在「装机助手」窗口查看进度。",
                AutoSize = true, ForeColor = ColorTranslator.FromHtml("#6B7A90"),
                Location = new Point(20, 10)
            });
            var ok = new Button
            {
                Text = "开始安装", Size = new Size(120, 34), Location = new Point(300, 34),
                BackColor = ColorTranslator.FromHtml("#1668FF"), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            ok.FlatAppearance.BorderSize = 0;
            ok.Click += delegate { Accepted = true; Close(); };
            btm.Controls.Add(ok);
            var cancel = new Button { Text = "取消", Size = new Size(80, 34), Location = new Point(210, 34), FlatStyle = FlatStyle.Flat };
            cancel.Click += delegate { Accepted = false; Close(); };
            btm.Controls.Add(cancel);
            // WinForms applies docking in reverse z-order. Adding the fill list first means the
            // header and footer claim their edges before the list takes the remaining space, so
            // the list does not end up underneath them.
            Controls.Add(flow);
            Controls.Add(btm);
            Controls.Add(head);
            // Enter and Escape run the same Click handlers as the buttons, so the keyboard sets
            // Accepted exactly as a mouse click would.
            AcceptButton = ok; CancelButton = cancel;
        }
    }
}
