/*
 * Shows one card per stored profile and keeps them current by calling ClaudeApp.GetRunning on a
 * worker thread every 2.5 seconds, then applying the result on the UI thread through ApplyRunning.
 * Menu and button actions call Store, ClaudeApp and Shortcuts, and BuildRows then rebuilds every
 * card from store.Profiles. The last poll result (lastRunning) is shared by BuildRows, SetColor
 * and the remove check, and noteHold stops polls from overwriting a fresh message for 8 seconds. A
 * named event wakes a background listener that brings the window forward, and closing can hide the
 * form to the tray. Given a snapshot path, the form instead renders itself off screen to a PNG and
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Tandem
{
    class MainForm : Form
    {
        /// <summary>
        /// Name of the auto-reset event that ListenForShowRequests waits on; the Windows "Local\"
        /// prefix scopes it to the current session, so setting it from another process in that
        /// session shows this window.
        /// </summary>
        public const string ShowEventName = "Local\\TandemForClaude.Show";

        /// <summary>
        /// Both sizes are passed through Ui.Px before use; cards are given WindowWidth - 32, which
        /// leaves room for the flow panel's 16 offset on each side.
        /// </summary>
        const int WindowWidth = 552;
        const int RowHeight = 66;

        /// <summary>
        /// Ties one profile to the controls on its card; Running caches the last known state and is
        /// read by the card's Paint handler, the row menu and the tray menu.
        /// </summary>
        class Row
        {
            public Profile Profile;
            public Panel Card;
            public Label Status;
            public Button Main;
            public Button Stop;
            public Button More;
            public bool Running;
        }

        private readonly Store store;
        private readonly string snapshotPath;
        private readonly List<Row> rows = new List<Row>();
        private readonly FlowLayoutPanel flow = new FlowLayoutPanel();
        private readonly Button addButton;
        private readonly Button tileButton;
        private readonly Button settingsButton;
        private readonly Label note = new Label();
        private readonly NotifyIcon tray = new NotifyIcon();

        /// <summary>
        /// The most recent poll result, kept so rebuilt cards get their status at once instead of
        /// waiting for the next poll, and used by SetColor and the remove check.
        /// </summary>
        private List<RunningClaude> lastRunning = new List<RunningClaude>();
        /// <summary>
        /// ApplyRunning leaves the note alone until this time passes; MinValue means the status
        /// line is free from the start.
        /// </summary>
        private DateTime noteHold = DateTime.MinValue;
        private string claudeVersion = "";
        /// <summary>
        /// Starts true and becomes false only if the version lookup or FindExe throws in the
        /// constructor, which switches the note to the install message.
        /// </summary>
        private bool claudeFound = true;
        /// <summary>
        /// Set once a real close begins; the refresh loop, the show listener and OnFormClosing all
        /// check it, and it must be set before Close to get past the hide-to-tray path.
        /// </summary>
        private bool exiting;

        public MainForm(Store store, string snapshotPath)
        {
            this.store = store;
            this.snapshotPath = snapshotPath;

            Text = AppInfo.Title;
            Font = Ui.Small;
            BackColor = Ui.Bg;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            // A failed icon extraction is ignored and the form keeps its default icon, which the
            // tray icon then copies.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Label hint = new Label();
            hint.Text = "Each profile is its own Claude window with its own login. They can run at the same time.";
            hint.ForeColor = Ui.Muted;
            hint.AutoSize = true;
            hint.Location = new Point(Ui.Px(17), Ui.Px(16));

            flow.FlowDirection = FlowDirection.TopDown;
            flow.WrapContents = false;
            flow.AutoSize = true;
            flow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // The panel sizes itself to its cards, so its Bottom after layout decides where
            // BuildRows places the buttons.
            flow.Location = new Point(Ui.Px(16), Ui.Px(46));

            addButton = Ui.FlatButton("+  Add a profile", Ui.Px(250), false);
            addButton.Click += delegate { AddProfile(); };

            tileButton = Ui.FlatButton("Side by side", Ui.Px(150), false);
            tileButton.Click += delegate { SideBySide(); };

            settingsButton = Ui.FlatButton("Settings", Ui.Px(104), false);
            settingsButton.Click += delegate { ShowSettingsMenu(); };

            note.ForeColor = Ui.Muted;
            note.AutoSize = false;
            note.Size = new Size(Ui.Px(516), Ui.Px(18));

            Controls.AddRange(new Control[] { hint, flow, addButton, tileButton, settingsButton, note });

            // FindExe's result is discarded and only whether it throws matters; if VersionText
            // throws first, FindExe is not called, and either failure sets claudeFound to false.
            try { claudeVersion = ClaudeApp.VersionText(); ClaudeApp.FindExe(); }
            catch { claudeFound = false; }

            // lastRunning is still empty here, so every card starts as "Not running" until the
            // first poll.
            BuildRows();
            // SetNote holds the store's notice for 8 seconds, so the first poll does not replace
            // it with the status line.
            if (store.Notice != null) SetNote(store.Notice);

            // In snapshot mode the window sits at (-6000, -6000) and off the taskbar so it can
            // render unseen; the early return skips the tray icon and the listener thread.
            if (snapshotPath != null)
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-6000, -6000);
                ShowInTaskbar = false;
                return;
            }

            tray.Icon = Icon;
            tray.Text = AppInfo.Title;
            // The icon shows only while KeepInTray is on; the settings menu updates this when the
            // option is toggled.
            tray.Visible = store.KeepInTray;
            tray.MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ShowWindow();
            };
            tray.ContextMenuStrip = new ContextMenuStrip();
            // Rebuilding on every Opening makes the tray items match the current rows and their
            // running state.
            tray.ContextMenuStrip.Opening += delegate { BuildTrayMenu(); };

            // A background thread does not keep the process alive after the form closes.
            Thread listener = new Thread(ListenForShowRequests);
            listener.IsBackground = true;
            listener.Start();
        }

        /// <summary>
        /// Replaces all cards with fresh ones built from store.Profiles, then moves the buttons and
        /// note under them and resizes the window; every action that changes the list, a name or a
        /// colour calls it.
        /// </summary>
        private void BuildRows()
        {
            flow.SuspendLayout();
            // Repeatedly taking index 0 until the collection is empty removes every old card, and
            // disposing a card also disposes its child controls.
            while (flow.Controls.Count > 0)
            {
                Control old = flow.Controls[0];
                flow.Controls.RemoveAt(0);
                old.Dispose();
            }
            rows.Clear();
            foreach (Profile p in store.Profiles)
            {
                Row row = NewRow(p);
                rows.Add(row);
                flow.Controls.Add(row.Card);
            }
            flow.ResumeLayout(true);
            // Reapplies the last known poll so the new cards show their real state at once.
            ApplyRunning(lastRunning);
            // Forces the auto-sizing panel to settle now so flow.Bottom is current for the
            // placement below.
            flow.PerformLayout();

            // The three buttons share one row, each Ui.Px(8) to the right of the previous, and the
            // client height ends Ui.Px(12) below the note, so the window grows by one card for
            // each added profile.
            int below = flow.Bottom + Ui.Px(2);
            addButton.Location = new Point(Ui.Px(16), below);
            tileButton.Location = new Point(addButton.Right + Ui.Px(8), below);
            settingsButton.Location = new Point(tileButton.Right + Ui.Px(8), below);
            note.Location = new Point(Ui.Px(18), addButton.Bottom + Ui.Px(9));
            ClientSize = new Size(Ui.Px(WindowWidth), note.Bottom + Ui.Px(12));
        }

        /// <summary>
        /// Builds a fixed-size card; the buttons are placed from the right edge inward (More, then
        /// Stop, then Launch, each Ui.Px(8) apart), and the handlers capture the row so they read
        /// its current Profile and Running.
        /// </summary>
        private Row NewRow(Profile p)
        {
            Row row = new Row();
            row.Profile = p;
            int cardWidth = Ui.Px(WindowWidth - 32);

            Panel card = new Panel();
            card.Size = new Size(cardWidth, Ui.Px(RowHeight));
            card.BackColor = Ui.Card;
            card.Margin = new Padding(0, 0, 0, Ui.Px(8));
            // Paints the border, an optional colour strip on the left from Profile.Color, and a
            // status dot centred vertically as (card.Height - dot) / 2; ApplyRunning invalidates
            // the card when Running changes so the dot repaints.
            card.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen border = new Pen(Ui.Border))
                    e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
                if (!string.IsNullOrEmpty(row.Profile.Color))
                    using (SolidBrush bar = new SolidBrush(ColorTranslator.FromHtml(row.Profile.Color)))
                        e.Graphics.FillRectangle(bar, 0, 0, Ui.Px(5), card.Height);
                // Anti-aliasing is turned on after the rectangles are drawn, so only the dot is
                // smoothed.
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                int dot = Ui.Px(11);
                using (SolidBrush b = new SolidBrush(row.Running ? Ui.Green : Ui.Idle))
                    e.Graphics.FillEllipse(b, Ui.Px(19), (card.Height - dot) / 2, dot, dot);
            };

            Label name = new Label();
            name.Text = p.Name;
            name.Font = Ui.NameFont;
            name.ForeColor = Ui.Text;
            name.AutoSize = true;
            name.Location = new Point(Ui.Px(42), Ui.Px(12));

            Label status = new Label();
            status.ForeColor = Ui.Muted;
            status.AutoSize = true;
            status.Location = new Point(Ui.Px(43), Ui.Px(36));

            Button more = Ui.FlatButton("...", Ui.Px(38), false);
            more.Location = new Point(cardWidth - Ui.Px(14) - more.Width, Ui.Px(17));
            Button stop = Ui.FlatButton("Stop", Ui.Px(64), false);
            stop.Location = new Point(more.Left - Ui.Px(8) - stop.Width, Ui.Px(17));
            Button launch = Ui.FlatButton("Launch", Ui.Px(120), true);
            launch.Location = new Point(stop.Left - Ui.Px(8) - launch.Width, Ui.Px(17));

            row.Card = card;
            row.Status = status;
            row.Main = launch;
            row.Stop = stop;
            row.More = more;

            // The same handler serves both "Launch" and "Bring to front", because StartOrActivate
            // decides which one happens.
            launch.Click += delegate { LaunchOrShow(row); };
            stop.Click += delegate { StopProfile(row.Profile, false); };
            more.Click += delegate { ShowRowMenu(row); };

            card.Controls.AddRange(new Control[] { name, status, launch, stop, more });
            return row;
        }

        /// <summary>
        /// The snapshot needs the form shown and laid out first; otherwise polling starts, and
        /// because RefreshLoop is async void this call returns at its first await.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (snapshotPath != null)
            {
                TakeSnapshot();
                return;
            }
            RefreshLoop();
        }

        /// <summary>
        /// Runs on the UI thread between awaits, and each cycle waits for its poll to finish before
        /// the 2.5 second delay, so this loop never overlaps its own polls; the exit check runs
        /// once per cycle.
        /// </summary>
        private async void RefreshLoop()
        {
            while (!IsDisposed && !exiting)
            {
                await RefreshOnce();
                await Task.Delay(2500);
            }
        }

        /// <summary>
        /// The process scan runs on the thread pool and the code resumes on the UI thread, so the
        /// form may have closed in between and is checked again; any exception leaves the previous
        /// state in place and lets the loop continue.
        /// </summary>
        private async Task RefreshOnce()
        {
            try
            {
                List<RunningClaude> running = await Task.Run(() => ClaudeApp.GetRunning());
                if (IsDisposed || exiting) return;
                lastRunning = running;
                ApplyRunning(running);
            }
            catch { }
        }

        /// <summary>
        /// For each row, finds its running instance and derives the status text, button text, Stop
        /// visibility and dot state, writing only the properties that differ so unchanged controls
        /// are not reassigned on each poll.
        /// </summary>
        private void ApplyRunning(List<RunningClaude> running)
        {
            int count = 0;
            foreach (Row row in rows)
            {
                RunningClaude found = ClaudeApp.Find(row.Profile, running);
                bool isRunning = found != null;
                string status = "Not running";
                string button = "Launch";
                if (isRunning)
                {
                    count++;
                    // For example, 0 sessions gives "Running", 1 gives the singular form, and 3
                    // gives "Running  -  3 Code sessions".
                    status = found.Sessions == 0 ? "Running" :
                             found.Sessions == 1 ? "Running  -  1 Code session" :
                             "Running  -  " + found.Sessions + " Code sessions";
                    button = "Bring to front";
                    if (!string.IsNullOrEmpty(row.Profile.Color))
                    {
                        // The accent is reapplied on every poll for each running profile with a
                        // colour; failures are ignored so one row cannot stop the others.
                        try { ClaudeApp.PaintAccent(row.Profile, found); } catch { }
                    }
                }

                // Keeps the "Starting..." text set by LaunchOrShow until a poll finds the profile
                // running or BuildRows replaces the label.
                bool starting = row.Status.Text == "Starting..." && !isRunning;
                if (!starting && row.Status.Text != status) row.Status.Text = status;
                if (row.Main.Text != button) row.Main.Text = button;
                if (row.Stop.Visible != isRunning) row.Stop.Visible = isRunning;
                if (row.Running != isRunning)
                {
                    row.Running = isRunning;
                    row.Card.Invalidate();
                }
            }

            // Tiling is offered only when at least two profiles are running; the tray menu copies
            // this Enabled state.
            if (tileButton.Enabled != (count >= 2)) tileButton.Enabled = (count >= 2);

            // A message set by SetNote at time t survives polls until t + 8 seconds; after that
            // the line reads, for example, "... found  -  2 of 5 open".
            if (DateTime.Now > noteHold)
            {
                string line = claudeFound
                    ? "Claude " + claudeVersion + " found  -  " + count + " of " + rows.Count + " open"
                    : "Claude Desktop was not found. Install it from claude.ai/download and open it once.";
                if (note.Text != line) note.Text = line;
            }
        }

        private void SetNote(string text)
        {
            note.Text = text;
            noteHold = DateTime.Now.AddSeconds(8);
        }

        /// <summary>
        /// Shows the exception's message only, as a warning box owned by this form.
        /// </summary>
        private void Problem(Exception ex)
        {
            MessageBox.Show(this, ex.Message, AppInfo.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// True only when the user answers Yes.
        /// </summary>
        private bool Confirm(string question)
        {
            return MessageBox.Show(this, question, AppInfo.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// StartOrActivate runs off the UI thread; a true result marks the row "Starting...", which
        /// ApplyRunning preserves, and an immediate refresh follows instead of waiting up to 2.5
        /// seconds.
        /// </summary>
        private async void LaunchOrShow(Row row)
        {
            try
            {
                bool started = await Task.Run(delegate { return ClaudeApp.StartOrActivate(row.Profile); });
                if (started) row.Status.Text = "Starting...";
                await RefreshOnce();
            }
            catch (Exception ex) { Problem(ex); }
        }

        /// <summary>
        /// Asks first and does nothing on No; Stop, the 800 ms pause and the optional Start all run
        /// on a worker thread so the UI stays responsive, and the note is set only if none of them
        /// threw.
        /// </summary>
        private async void StopProfile(Profile p, bool relaunch)
        {
            string what = relaunch ? "Relaunch" : "Stop";
            string after = relaunch ? ", and opens it again." : ".";
            if (!Confirm(what + " '" + p.Name + "'?\n\nThis closes that Claude window and ends any task it is running right now" + after)) return;
            try
            {
                await Task.Run(delegate
                {
                    ClaudeApp.Stop(p);
                    if (relaunch)
                    {
                        Thread.Sleep(800);
                        ClaudeApp.Start(p);
                    }
                });
                SetNote((relaunch ? "Relaunched '" : "Stopped '") + p.Name + "'.");
                await RefreshOnce();
            }
            catch (Exception ex) { Problem(ex); }
        }

        /// <summary>
        /// A cancelled or empty name changes nothing; after store.Add the cards are rebuilt before
        /// the message is chosen.
        /// </summary>
        private void AddProfile()
        {
            try
            {
                string name = Ui.Ask(this, "Add a profile", "Name for the new profile, for example: work\n\nIt opens a new Claude window where you sign in with the other account.", "");
                if (string.IsNullOrEmpty(name)) return;
                Profile p = store.Add(name);
                BuildRows();
                // True when the profile's folder lies outside Store.ProfilesRoot or already
                // exists, meaning it brings existing data; the prefix test ignores case as Windows
                // paths do.
                bool existing = !p.Dir.StartsWith(Store.ProfilesRoot, StringComparison.OrdinalIgnoreCase) || Directory.Exists(p.Dir);
                SetNote(existing
                    ? "Added '" + p.Name + "' with its existing folder. Press Launch."
                    : "Added '" + p.Name + "'. Press Launch and sign in with that account.");
            }
            catch (Exception ex) { Problem(ex); }
        }

        private void SideBySide()
        {
            try
            {
                // Uses the working area of the screen that holds this form, and reports the count
                // that ClaudeApp.SideBySide returns.
                int placed = ClaudeApp.SideBySide(store.Profiles, Screen.FromControl(this).WorkingArea);
                SetNote("Placed " + placed + " Claude windows next to each other.");
            }
            catch (Exception ex) { Problem(ex); }
        }

        /// <summary>
        /// A null colour removes the accent; the change is saved first, then pushed to the live
        /// window if the last poll saw it running, then the cards are rebuilt so the colour strip
        /// updates.
        /// </summary>
        private void SetColor(Profile p, string color)
        {
            try
            {
                p.Color = color;
                store.Save();

                RunningClaude running = ClaudeApp.Find(p, lastRunning);
                if (running != null) ClaudeApp.PaintAccent(p, running);

                BuildRows();
                SetNote(color == null
                    ? "Removed the border colour from '" + p.Name + "'."
                    : "The '" + p.Name + "' window now has a coloured border (Windows 11).");
            }
            catch (Exception ex) { Problem(ex); }
        }

        /// <summary>
        /// Returns the added item so callers can set Checked or Enabled on it.
        /// </summary>
        private static ToolStripMenuItem Item(ToolStrip menu, string text, EventHandler onClick)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Click += onClick;
            menu.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Builds a new menu on each click from the profile's current state: Relaunch appears only
        /// while the row is running, and the startup, data folder and remove entries are left out
        /// for the default profile.
        /// </summary>
        private void ShowRowMenu(Row row)
        {
            Profile p = row.Profile;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Font = Ui.Small;
            // Each opening builds a new menu, so it is disposed once closed and its click handled.
            menu.Closed += delegate { BeginInvoke(new MethodInvoker(menu.Dispose)); };

            if (row.Running)
                Item(menu, "Relaunch", delegate { StopProfile(p, true); });

            Item(menu, "Rename...", delegate
            {
                try
                {
                    // The old name is kept because store.Rename changes p.Name, and
                    // Shortcuts.Rename receives both the renamed profile and the old name.
                    string oldName = p.Name;
                    string newName = Ui.Ask(this, "Rename profile", "New name for this profile. The login and data stay as they are.", oldName);
                    // A cancel, an empty name or an unchanged name leaves everything as it is.
                    if (string.IsNullOrEmpty(newName) || newName == oldName) return;
                    store.Rename(p, newName);
                    Shortcuts.Rename(p, oldName);
                    BuildRows();
                    SetNote("Renamed to '" + newName + "'.");
                }
                catch (Exception ex) { Problem(ex); }
            });

            ToolStripMenuItem colours = new ToolStripMenuItem("Window colour");
            ToolStripMenuItem none = new ToolStripMenuItem("None");
            // "None" is checked when the profile has no colour; palette entries are checked by a
            // case-insensitive match of their hex value.
            none.Checked = string.IsNullOrEmpty(p.Color);
            none.Click += delegate { SetColor(p, null); };
            colours.DropDownItems.Add(none);
            foreach (KeyValuePair<string, string> colour in Ui.Palette)
            {
                // Copied per iteration so each item's click handler sets its own colour.
                string hex = colour.Value;
                ToolStripMenuItem item = new ToolStripMenuItem(colour.Key);
                item.ForeColor = ColorTranslator.FromHtml(hex);
                item.Checked = string.Equals(p.Color, hex, StringComparison.OrdinalIgnoreCase);
                item.Click += delegate { SetColor(p, hex); };
                colours.DropDownItems.Add(item);
            }
            menu.Items.Add(colours);

            Item(menu, "Create desktop shortcut", delegate
            {
                try { Shortcuts.CreateForProfile(p, Environment.SpecialFolder.DesktopDirectory); SetNote("Shortcut 'Claude - " + p.Name + "' is on the desktop."); }
                catch (Exception ex) { Problem(ex); }
            });
            if (!p.IsDefault)
            {
                // Toggles on whether the shortcut file exists in the Startup folder: it is deleted
                // if present and created if not.
                ToolStripMenuItem startup = Item(menu, "Start with Windows", delegate
                {
                    try
                    {
                        string path = Shortcuts.ForProfile(p, Environment.SpecialFolder.Startup);
                        if (File.Exists(path)) { File.Delete(path); SetNote("'" + p.Name + "' no longer starts with Windows."); }
                        else { Shortcuts.CreateForProfile(p, Environment.SpecialFolder.Startup); SetNote("'" + p.Name + "' now starts with Windows."); }
                    }
                    catch (Exception ex) { Problem(ex); }
                });
                // The check mark reflects the file as it was when the menu was built.
                startup.Checked = File.Exists(Shortcuts.ForProfile(p, Environment.SpecialFolder.Startup));
            }
            Item(menu, "Open Claude Code terminal", delegate
            {
                try { ClaudeApp.OpenTerminal(p); SetNote("Terminal for '" + p.Name + "': type claude. The first time it asks you to log in."); }
                catch (Exception ex) { Problem(ex); }
            });

            if (!p.IsDefault)
            {
                Item(menu, "Open data folder", delegate
                {
                    // Refuses to open a folder that has not been created yet, with a message that
                    // the maintainer can see in the warning box.
                    try { if (!Directory.Exists(p.Dir)) throw new InvalidOperationException("This profile has no data yet. Launch it once first."); Process.Start("explorer.exe", "\"" + p.Dir + "\""); }
                    catch (Exception ex) { Problem(ex); }
                });
                menu.Items.Add(new ToolStripSeparator());
                Item(menu, "Remove from this list", delegate
                {
                    try
                    {
                        // Relies on the last poll, so the running check can be up to one refresh
                        // cycle old; only after it passes and the user confirms are the shortcuts
                        // deleted and the profile removed from the store.
                        if (ClaudeApp.Find(p, lastRunning) != null) throw new InvalidOperationException("Stop '" + p.Name + "' first.");
                        if (!Confirm("Remove '" + p.Name + "' from the list?\n\nIts login and data stay on the disk. Adding a profile with the same name brings it back.")) return;
                        Shortcuts.Delete(p);
                        store.Remove(p);
                        BuildRows();
                        SetNote("Removed '" + p.Name + "' from the list.");
                    }
                    catch (Exception ex) { Problem(ex); }
                });
            }

            // Opens directly below the row's "..." button.
            menu.Show(row.More, new Point(0, row.More.Height));
        }

        private void ShowSettingsMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Font = Ui.Small;
            // Each opening builds a new menu, so it is disposed once closed and its click handled.
            menu.Closed += delegate { BeginInvoke(new MethodInvoker(menu.Dispose)); };

            ToolStripMenuItem keep = Item(menu, "Keep running in the tray when closed", delegate
            {
                // The toggle is saved at once, and the tray icon follows it so the hide-on-close
                // path in OnFormClosing always has a visible icon to return from.
                store.KeepInTray = !store.KeepInTray;
                store.Save();
                tray.Visible = store.KeepInTray;
                SetNote(store.KeepInTray ? "Closing this window now hides it in the tray, next to the clock." : "Closing this window now exits Tandem.");
            });
            keep.Checked = store.KeepInTray;

            Item(menu, "Add Tandem to the Start menu", delegate
            {
                try { Shortcuts.CreateForApp(Environment.SpecialFolder.Programs); SetNote(AppInfo.Title + " is now in the Start menu."); }
                catch (Exception ex) { Problem(ex); }
            });
            Item(menu, "Create desktop shortcut for Tandem", delegate
            {
                try { Shortcuts.CreateForApp(Environment.SpecialFolder.DesktopDirectory); SetNote("Shortcut '" + AppInfo.Title + "' is on the desktop."); }
                catch (Exception ex) { Problem(ex); }
            });
            Item(menu, "Open settings folder", delegate
            {
                try { Process.Start("explorer.exe", "\"" + Store.Folder + "\""); }
                catch (Exception ex) { Problem(ex); }
            });
            menu.Items.Add(new ToolStripSeparator());
            Item(menu, "About", delegate
            {
                string line = AppInfo.Title + " " + AppInfo.Version +
                    "\n" + AppInfo.Tagline + "\n\nFree and open source. It collects nothing and never goes online.\n\n" + AppInfo.Disclaimer;
                // The website line is added only when AppInfo.Website is not empty.
                if (AppInfo.Website != "") line = line + "\n\n" + AppInfo.Website;
                MessageBox.Show(this, line, "About", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });

            menu.Show(settingsButton, new Point(0, settingsButton.Height));
        }

        /// <summary>
        /// Clears and refills the tray's own menu on each opening; the "Show" or "Open" label comes
        /// from each row's cached Running state.
        /// </summary>
        private void BuildTrayMenu()
        {
            ContextMenuStrip menu = tray.ContextMenuStrip;
            menu.Items.Clear();
            foreach (Row row in rows)
            {
                Item(menu, (row.Running ? "Show " : "Open ") + row.Profile.Name, delegate { LaunchOrShow(row); });
            }
            menu.Items.Add(new ToolStripSeparator());
            Item(menu, "Side by side", delegate { SideBySide(); }).Enabled = tileButton.Enabled;
            Item(menu, "Show Tandem", delegate { ShowWindow(); });
            // Sets exiting before Close so OnFormClosing exits instead of hiding to the tray.
            Item(menu, "Exit", delegate { exiting = true; Close(); });
        }

        /// <summary>
        /// Restores a minimised window before activating it, since Show alone leaves it minimised.
        /// </summary>
        private void ShowWindow()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Runs on the background thread; each Set of the auto-reset event releases one WaitOne and
        /// resets it, so several requests before the wake-up collapse into one show. Once the form
        /// is closing, or BeginInvoke throws because the form is gone, the thread ends.
        /// </summary>
        private void ListenForShowRequests()
        {
            using (EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName))
            {
                while (true)
                {
                    wait.WaitOne();
                    if (IsDisposed || exiting) return;
                    try { this.BeginInvoke(new MethodInvoker(ShowWindow)); }
                    catch { return; }
                }
            }
        }

        /// <summary>
        /// Only a user close with KeepInTray on and no exit under way is cancelled and turned into
        /// Hide; other close reasons and snapshot mode fall through, set exiting to stop the loop
        /// and listener, and remove the tray icon.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!exiting && snapshotPath == null && store.KeepInTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            exiting = true;
            tray.Visible = false;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Polls synchronously on the UI thread (a failure leaves the empty list) and pumps
        /// messages after each step so labels and menus are drawn, opening every row menu and then
        /// the settings menu in turn.
        /// </summary>
        private void TakeSnapshot()
        {
            try { lastRunning = ClaudeApp.GetRunning(); } catch { }
            ApplyRunning(lastRunning);
            Application.DoEvents();

            foreach (Row row in rows)
            {
                ShowRowMenu(row);
                Application.DoEvents();
            }
            ShowSettingsMenu();
            Application.DoEvents();

            // Draws the whole form, frame included, at its current size into a bitmap saved as PNG
            // at snapshotPath, then sets exiting so Close ends the program rather than hiding it.
            using (Bitmap picture = new Bitmap(Width, Height))
            {
                DrawToBitmap(picture, new Rectangle(0, 0, Width, Height));
                picture.Save(snapshotPath, System.Drawing.Imaging.ImageFormat.Png);
            }
            exiting = true;
            Close();
        }
    }
}
