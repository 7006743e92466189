// Stand-in for Claude Desktop, the program Tandem starts once per profile. Its window is titled
// "Claude" and shows which profile it runs (--user-data-dir) and its CLAUDE_CONFIG_DIR. "New Code
// session" starts a Claude Code session: a windowless copy of this program run with
// --output-format stream-json from the profile's data folder, which lives until it is ended or
// its parent is gone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

static class Claude
{
    static readonly List<Process> sessions = new List<Process>();

    [STAThread]
    static void Main(string[] args)
    {
        if (Array.IndexOf(args, "--output-format") >= 0)
        {
            // A session: its parent holds the other end of standard input, so this ends with it.
            Console.In.ReadToEnd();
            return;
        }

        string dataDir = null;
        foreach (string arg in args)
            if (arg.StartsWith("--user-data-dir=")) dataDir = arg.Substring("--user-data-dir=".Length);

        Form window = new Form();
        window.Text = "Claude";
        window.ClientSize = new Size(420, 140);
        Label about = new Label();
        about.Location = new Point(12, 12);
        about.Size = new Size(396, 70);
        about.Text = (dataDir == null ? "The default profile" : "--user-data-dir=" + dataDir) + "\n"
            + "CLAUDE_CONFIG_DIR=" + Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        Button session = new Button();
        session.Text = "New Code session";
        session.Location = new Point(12, 92);
        session.Size = new Size(160, 32);
        session.Click += delegate { StartSession(dataDir); };
        window.Controls.Add(about);
        window.Controls.Add(session);
        Application.Run(window);
    }

    static void StartSession(string dataDir)
    {
        string folder = Path.Combine(dataDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude"), "claude-code");
        Directory.CreateDirectory(folder);
        string exe = Path.Combine(folder, "claude.exe");
        if (!File.Exists(exe)) File.Copy(typeof(Claude).Assembly.Location, exe);

        ProcessStartInfo psi = new ProcessStartInfo(exe, "--output-format stream-json");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardInput = true;
        sessions.Add(Process.Start(psi));
    }
}
