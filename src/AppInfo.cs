namespace Tandem
{
    // Everything a person needs to be sure what they are running before they trust it.
    static class AppInfo
    {
        public const string Name = "Tandem";
        public const string Title = "Tandem for Claude";
        public const string Version = "1.0.0";
        public const string Tagline = "Run several Claude Desktop accounts side by side.";
        /// <summary>
        /// Shown to the user as is, so the wording and the line break are part of what they see.
        /// </summary>
        public const string Disclaimer =
            "Unofficial tool. Not made by, affiliated with or endorsed by Anthropic.\n"
            + "\"Claude\" is a trademark of Anthropic.";

        public static readonly string Website = "https://tandem.example/";
    }
}
