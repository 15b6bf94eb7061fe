/*
 * Builds a fixed-size window with two panels at the same spot, the setup panel (kur) and the
 * progress panel (ilerleme), and Page shows exactly one of them. The constructor lays out both
 * panels. In live use, a 200 ms timer then calls Tick, which does no work of its own and only
 * copies state from the Updater or the Setup into the controls. The work itself runs on background
 * threads: Start runs the update, and another thread asks for the release size. DoInstall hands
 * the new folder to the Updater, clears setup and switches panels, so a null setup marks the
 * progress page throughout. Play starts the game and closes the window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Briberio {
    // The launcher's window: the setup page when no game folder was found, then the update's
    // progress and the Play button. Live, it runs the Updater on its own thread and reads its
    // fields on a timer; for --resim it only paints the state Program.Main set.
    class LauncherForm : Form {
        readonly Updater up;
        readonly bool live;
        /// <summary>
        /// Non-null only while the setup page is in view; DoInstall sets it to null, and Tick and
        /// OnPaint choose the page from it.
        /// </summary>
        Setup setup;
        /// <summary>
        /// The thread of the latest Updater.Run; Tick reads it so that Try again appears only after
        /// that thread has ended.
        /// </summary>
        Thread run;
        readonly Label title, status, amount, release, error, sizes;
        readonly ProgressBar bar;
        readonly Button play, retry, install;
        readonly CheckBox dx11, shortcut;
        readonly TextBox folder;
        readonly Panel kur, ilerleme;

        public LauncherForm(Updater up, bool live, Setup setup) {
            this.up = up; this.live = live; this.setup = setup;
            Text = "Briberio";
            ClientSize = new Size(560, 320);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(24, 38, 58);
            ForeColor = Color.White;
            title = new Label { Text = "Briberio", Font = new Font(FontFamily.GenericSansSerif, 22, FontStyle.Bold), Location = new Point(20, 14), AutoSize = true };
            Controls.Add(title);
            release = new Label { Location = new Point(380, 26), Size = new Size(160, 20), TextAlign = ContentAlignment.MiddleRight };
            Controls.Add(release);

            ilerleme = new Panel { Location = new Point(0, 70), Size = new Size(560, 250) };
            status = new Label { Location = new Point(20, 0), Size = new Size(520, 44) };
            // The bar counts in tenths of a percent: Tick maps done/total onto 0..1000.
            bar = new ProgressBar { Location = new Point(20, 48), Size = new Size(520, 22), Maximum = 1000 };
            amount = new Label { Location = new Point(20, 74), Size = new Size(520, 20) };
            dx11 = new CheckBox { Text = Program.T("DirectX 11 ile aç", "Start with DirectX 11"), Location = new Point(20, 190), AutoSize = true, Checked = up.Dx11 };
            // Play reads up.Dx11 when it builds the game's argument, so the box takes effect
            // without further steps.
            dx11.CheckedChanged += delegate { up.Dx11 = dx11.Checked; };
            retry = new Button { Text = Program.T("TEKRAR DENE", "TRY AGAIN"), Location = new Point(20, 130), Size = new Size(140, 36), BackColor = Color.Gray, Visible = false };
            // Hiding the button first and then starting a live thread keeps Tick from showing it
            // again, even while Phase still reads Failed.
            retry.Click += delegate { retry.Visible = false; Start(); };
            play = new Button { Text = Program.T("OYNA", "PLAY"), Location = new Point(390, 180), Size = new Size(150, 48), BackColor = Color.SeaGreen, Font = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold) };
            play.Click += delegate { Play(); };
            ilerleme.Controls.AddRange(new Control[] { status, bar, amount, dx11, retry, play });
            Controls.Add(ilerleme);

            kur = new Panel { Location = new Point(0, 70), Size = new Size(560, 250) };
            folder = new TextBox { Location = new Point(20, 24), Size = new Size(420, 24), Text = setup == null ? "" : setup.Dir };
            var browse = new Button { Text = Program.T("Gözat...", "Browse..."), Location = new Point(450, 22), Size = new Size(90, 28), BackColor = Color.Gray };
            browse.Click += delegate { Browse(); };
            sizes = new Label { Location = new Point(20, 58), Size = new Size(520, 20) };
            shortcut = new CheckBox { Text = Program.T("Masaüstüne kısayol koy", "Put a shortcut on the desktop"), Location = new Point(20, 86), AutoSize = true, Checked = setup == null || setup.Shortcut };
            shortcut.CheckedChanged += delegate { setup.Shortcut = shortcut.Checked; };
            error = new Label { Location = new Point(20, 116), Size = new Size(520, 54), ForeColor = Color.Salmon };
            install = new Button { Text = Program.T("KUR", "INSTALL"), Location = new Point(390, 180), Size = new Size(150, 48), BackColor = Color.SeaGreen, Font = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold) };
            install.Click += delegate { DoInstall(); };
            kur.Controls.AddRange(new Control[] { new Label { Text = Program.T("Oyunun kurulacağı klasör:", "The folder to install the game in:"), Location = new Point(20, 2), AutoSize = true }, folder, browse, sizes, shortcut, error, install });
            Controls.Add(kur);

            // Painting the real state once here matters when not live, because no timer will ever
            // call Tick again.
            Page(setup != null);
            Tick();
            if (!live) return;
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate { Tick(); };
            // The timer stops with the form, so Tick never runs against disposed controls.
            Disposed += delegate { timer.Dispose(); };
            timer.Start();
            // Without a setup the update starts at once; with one it waits for Install.
            if (setup == null) Start();
            else {
                // The size of the release is asked off the UI thread; until it comes the page shows "?".
                Setup s = setup;
                // The thread captures the local s, not the field: DoInstall later nulls the field,
                // and the thread still writes Need into the same Setup object.
                new Thread(delegate() { s.Need = Updater.SizeOf(up.ListUrl); }) { IsBackground = true }.Start();
                // With AutoClick, Install is clicked as soon as the window is shown, which lets a
                // test run the setup page unattended.
                if (Program.AutoClick) Shown += delegate { install.PerformClick(); };
            }
        }

        // Mono's DrawToBitmap paints the form alone, without its controls. For --resim, where the
        // form is never shown and so no control counts as visible, those of the page in view are
        // painted here.
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (live) return;
            Draw(e.Graphics, title, Point.Empty);
            Draw(e.Graphics, release, Point.Empty);
            // This choice matches Page's: the setup panel while setup is non-null.
            Panel p = setup != null ? kur : ilerleme;
            // Retry is left out because, unpainted, it is the only control a live window hides at
            // first, and every control here would otherwise be drawn.
            foreach (Control c in p.Controls) if (c != retry) Draw(e.Graphics, c, p.Location);
        }

        /// <summary>
        /// Renders the control into a bitmap of its own size, then draws it at the panel offset
        /// plus its position; the bar at (20,48) in ilerleme at (0,70) lands at (20,118).
        /// </summary>
        static void Draw(Graphics g, Control c, Point at) {
            using (var b = new Bitmap(c.Width, c.Height)) {
                c.DrawToBitmap(b, new Rectangle(Point.Empty, c.Size));
                g.DrawImage(b, at.X + c.Left, at.Y + c.Top);
            }
        }

        /// <summary>
        /// True shows the setup panel and false shows the progress panel; the two are never visible
        /// together.
        /// </summary>
        void Page(bool page) { kur.Visible = page; ilerleme.Visible = !page; }

        void Start() {
            // As a background thread it does not keep the process alive after the window closes
            // mid-update.
            run = new Thread(delegate() { up.Run(); }) { IsBackground = true };
            run.Start();
        }

        // Copies the Updater's and the setup page's state into the controls.
        void Tick() {
            release.Text = up.Release;
            // On the setup page only the sizes and the error are refreshed. A Need of 0 shows "?"
            // until the size thread fills it in, and a negative Free shows "?" too.
            if (setup != null) {
                long free = setup.Free;
                sizes.Text = Program.T("Gereken: ", "Needed: ") + (setup.Need > 0 ? Updater.Gb(setup.Need) + " GB" : "?") + "    " +
                             Program.T("Boş: ", "Free: ") + (free >= 0 ? Updater.Gb(free) + " GB" : "?");
                error.Text = setup.Error ?? "";
                return;
            }
            int phase = up.Phase;
            // Once the Updater has reached Restarting, a live window closes itself rather than
            // stay open.
            if (live && phase == Updater.Restarting) { Close(); return; }
            status.Text = up.Status;
            // Done and Total are 64-bit counters written by the update thread; Interlocked.Read
            // keeps each read whole even on a 32-bit runtime.
            long done = Interlocked.Read(ref up.Done), total = Interlocked.Read(ref up.Total);
            bool counting = phase == Updater.Checking || phase == Updater.Hashing || phase == Updater.Downloading;
            // Example: done 300 of total 1200 gives 300*1000/1200 = 250, a quarter bar. The clamp
            // covers done above total. Ready shows a full bar, and every other phase shows an
            // empty one.
            bar.Value = counting && total > 0 ? (int)Math.Max(0, Math.Min(1000, done * 1000 / total)) : phase == Updater.Ready ? 1000 : 0;
            // Files are counted while checking, bytes while downloading.
            if (!counting || total <= 0) amount.Text = "";
            else if (phase == Updater.Downloading) amount.Text = (done / 1048576) + " / " + (total / 1048576) + " MB  (" + Math.Round(done * 100.0 / total) + "%)";
            else amount.Text = done + " / " + total;
            // Try again appears only on failure and only after the run thread has ended, so a
            // click can never overlap a run.
            retry.Visible = phase == Updater.Failed && (run == null || !run.IsAlive);
            play.Enabled = up.CanPlay;
            // The running game holds the files: Play would start it twice.
            play.Text = up.GameLocked ? Program.T("OYUN AÇIK", "RUNNING") : Program.T("OYNA", "PLAY");
        }

        void Play() {
            string arg = up.Dx11 ? "-force-d3d11" : "";
            // UseShellExecute false starts the executable directly with the argument, and
            // WorkingDirectory puts the game in its own folder.
            try { Process.Start(new ProcessStartInfo(Path.Combine(up.Dir, up.RunFile), arg) { UseShellExecute = false, WorkingDirectory = up.Dir }); }
            catch (Exception e) { MessageBox.Show(Program.T("Oyun başlatılamadı: ", "The game could not be started: ") + e.Message, "Briberio"); return; }
            Close();
        }

        void Browse() {
            using (var d = new FolderBrowserDialog { SelectedPath = folder.Text }) {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The tidied path goes into both the Setup and the text box, so both hold the same
                // folder.
                folder.Text = setup.Dir = Install.Tidy(d.SelectedPath);
            }
            // Tick refreshes the sizes and error lines now rather than at the next timer tick,
            // which a non-live form never gets.
            Tick();
        }

        // What --kur does in Program.Main, from the page; then the page gives way to the update.
        void DoInstall() {
            // Typed text is tidied the same way as a browsed folder before anything uses it.
            setup.Dir = Install.Tidy(folder.Text);
            folder.Text = setup.Dir;
            // The space check comes first, so a folder that is too small shows its error and
            // writes nothing.
            if (!setup.Fits) {
                setup.Error = Program.T("Bu diskte yer yok: " + Updater.Gb(setup.Wanted) + " GB gerekli. Başka bir klasör seç.",
                                        "Not enough space on this drive: " + Updater.Gb(setup.Wanted) + " GB needed. Pick another folder.");
                Tick();
                return;
            }
            // Install.Do returns null on success, or else the message that the page shows.
            string err = Install.Do(setup.Dir, setup.Shortcut, up.Me, setup.Need);
            if (err != null) { setup.Error = err; Tick(); return; }
            // The order matters: the Updater gets the new folder and its copied exe before setup
            // is cleared and the page switches, and Start comes last so Run sees them.
            up.Dir = setup.Dir;
            up.Me = Install.ExeIn(setup.Dir);
            setup = null;
            Page(false);
            Tick();
            Start();
        }
    }
}
