/*
 * Tests Logger and LogHtmlExporter on files in a fresh temporary directory per test. The first
 * test writes through two Logger instances on one path. It shows that each opening adds a header
 * and appends, and that raw lines go out unchanged. The second test writes five log files and a
 * colour file, then exports them. It checks tab order and names, HTML escaping, and how colours
 * are applied to one line.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PrilaRen;
using Utils;
using Xunit;

namespace PrilaRen.Tests
{
    public class LogTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "PrilaRenTests_" + Guid.NewGuid().ToString("N"));

        public LogTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LoggerWritesHeaderTimestampedAndRawLinesAndAppends()
        {
            string path = Path.Combine(dir, "run.dorvetro.log");
            using (var logger = new Logger(path))
            {
                logger.WriteLine("first");
                logger.WriteLineRaw("raw");
                // A null raw line comes out as an empty line in the file.
                logger.WriteLineRaw(null);
            }
            // A second Logger on the same path appends after the first run, starting with its own
            // header.
            using (var logger = new Logger(path))
            {
                logger.WriteLine("second");
            }

            string[] lines = File.ReadAllLines(path);
            // The six lines are: header, timestamped line, raw line, empty line, then a second
            // header and a timestamped line.
            Assert.Equal(6, lines.Length);
            Assert.Matches(@"^=== DORVETRO Installer Started: \d\d/\d\d/\d{4} \d\d:\d\d:\d\d Calling process: '.*' ===$", lines[0]);
            Assert.Matches(@"^\[\d\d:\d\d:\d\d:\d{3}\] first$", lines[1]);
            Assert.Equal("raw", lines[2]);
            Assert.Equal("", lines[3]);
            Assert.StartsWith("=== DORVETRO Installer Started", lines[4]);
            Assert.Matches(@"^\[\d\d:\d\d:\d\d:\d{3}\] second$", lines[5]);
        }

        [Fact]
        public void ExportOrdersTabsNamesThemAndColoursLines()
        {
            // The files are given in an order different from the expected tab order, and notes.txt
            // matches no setup log pattern.
            string[] names = { "setup_rollback.log", "setup_upgrade.log", "setup_upgrade_rollback.log", "run.dorvetro.log", "notes.txt" };
            foreach (var name in names)
                File.WriteAllText(Path.Combine(dir, name), "content of " + name + "\n");
            // This line carries a timestamp, a word, an expression and a date, each of which must
            // get its colour, plus markup that must be escaped.
            File.AppendAllText(Path.Combine(dir, "run.dorvetro.log"), "[10:24:19:140] an ERROR <b> code 5 at 7/24/2025 2:15:04 PM\n");
            string colors = Path.Combine(dir, "colors.json");
            // DateTimeColor colours timestamps and dates. The lowercase key error still colours
            // ERROR in the text. LineRules sets a line's background, and ExpressionColors colours
            // regex matches.
            File.WriteAllText(colors, @"{ ""DateTimeColor"": ""lime"", ""WordColors"": { ""error"": ""red"" },
                ""LineRules"": [ { ""Expression"": ""ERROR"", ""Color"": ""#400"" } ],
                ""ExpressionColors"": [ { ""Expression"": ""code \\d+"", ""Color"": ""yellow"" } ] }");
            string output = Path.Combine(dir, "out.html");

            new LogHtmlExporter(Array.ConvertAll(names, n => Path.Combine(dir, n)), colors).Export("Run <1>", output);
            string html = File.ReadAllText(output);

            Assert.Contains("<title>Run &lt;1&gt;</title>", html);
            // The main log comes first, then the unrecognised file named by its position, then the
            // upgrade log, then the two other setup logs, both as Wix Log.
            Assert.Matches("showTab\\(0\\)'>Main Log<.*showTab\\(1\\)'>Tab 2<.*showTab\\(2\\)'>Wix Upgrade Log<.*showTab\\(3\\)'>Wix Log<.*showTab\\(4\\)'>Wix Log<", html);
            Assert.Equal(5, Regex.Matches(html, "class='tab-content'").Count);
            // Each file's content must appear, and in the same order as the tabs.
            int[] order = Array.ConvertAll(new[] { "run.dorvetro.log", "notes.txt", "setup_upgrade.log", "setup_upgrade_rollback.log", "setup_rollback.log" },
                n => html.IndexOf("content of " + n, StringComparison.Ordinal));
            Assert.DoesNotContain(-1, order);
            Assert.Equal(order.OrderBy(i => i), order);

            // A line that no line rule matches gets a transparent background.
            Assert.Contains("<div class='line' style='background:transparent;'>content of run.dorvetro.log</div>", html);
            // Traced by hand: both timestamp and date go lime, ERROR goes red, code 5 goes yellow,
            // the background is #400, and <b> is escaped.
            Assert.Contains("<div class='line' style='background:#400;'>[<span style='color:lime;'>10:24:19:140</span>] an <span style='color:red;'>ERROR</span> &lt;b&gt; <span style='color:yellow;'>code 5</span> at <span style='color:lime;'>7/24/2025 2:15:04 PM</span></div>", html);
        }
    }
}
