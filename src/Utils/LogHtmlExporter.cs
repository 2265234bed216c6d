/*
 * Turns a set of log files into one self-contained HTML page with one tab per file, colouring the
 * text by rules read from a JSON file. The constructor copies the path list and loads the
 * LogColorConfig once. Export then orders the files: plain logs first, then names containing
 * "upgrade", then "rollback". It writes a tab header and a content panel for each file in that one
 * order, with each log line as its own div. A line's background comes from GetLineColor on its raw
 * text, and its inline spans come from ApplyAllColors on its HTML-encoded text, which sends every
 * rule through ColorMatches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Utils
{
    public class LogHtmlExporter
    {
        /// <summary>
        /// Copied in the constructor, so later changes to the caller's sequence don't reach Export,
        /// and Export reads it without changing it.
        /// </summary>
        private readonly List<string> _filePaths;
        /// <summary>
        /// The serializer leaves properties that are absent from the JSON as null, which is why
        /// every use checks the sections (and the object itself) for null; a missing section just
        /// means no colouring of that kind.
        /// </summary>
        private readonly LogColorConfig _colorConfig;

        /// <summary>
        /// The config is read and parsed right away, so a missing file or malformed JSON makes the
        /// constructor throw, not Export.
        /// </summary>
        public LogHtmlExporter(IEnumerable<string> filePaths, string colorConfigJsonPath)
        {
            _filePaths = new List<string>(filePaths);
            _colorConfig = LoadColorConfig(colorConfigJsonPath);
        }

        private LogColorConfig LoadColorConfig(string jsonPath)
        {
            string json = File.ReadAllText(jsonPath);
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            return serializer.Deserialize<LogColorConfig>(json);
        }

        /// <summary>
        /// The whole page is built in memory and written in one call at the end, so if reading a
        /// log fails part-way, nothing is written and any existing output file is left as it was.
        /// </summary>
        public void Export(string logPrefix, string outputHtmlPath)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html><head><meta charset='utf-8'><title>" + WebUtility.HtmlEncode(logPrefix) + "</title>");
            sb.AppendLine(@"<style>
        html, body { min-width: 640px; }
        body { font-family: Consolas, monospace; background: #222; color: white; }
        #page-title { font-size: 24px; text-align: center; margin-bottom: 10px; }    
        .tab { 
            display: inline-block; 
            padding: 8px 16px; 
            cursor: pointer; 
            background: #222; 
            color: white; 
            border: 1px solid #ccc; 
            border-bottom: none; 
            margin-right: 2px; 
            border-top-left-radius: 10px;
            border-top-right-radius: 10px;
        }
        .tab.active { background: #fff; font-weight: bold; color: #222; }
        .tab-content { 
            display: none; 
            border: 1px solid #ccc; 
            padding: 10px; 
            background: #222; 
            color: white; 
            min-height: calc(100vh - 90px); 
            max-height: calc(100vh - 90px); 
            overflow-x: auto; 
            overflow-y: auto; 
            box-sizing: border-box;
        }
        .tab-content.active { display: block; }
        .line { white-space: pre; }
    </style>");
            // showTab relies on getElementsByClassName returning headers and panels in document
            // order, so index i must mean the same file in both lists; onload opens the first tab.
            sb.AppendLine(@"<script>
    function showTab(idx) {
        var tabs = document.getElementsByClassName('tab');
        var contents = document.getElementsByClassName('tab-content');
        for (var i = 0; i < tabs.length; i++) {
            tabs[i].classList.remove('active');
            contents[i].classList.remove('active');
        }
        tabs[idx].classList.add('active');
        contents[idx].classList.add('active');
    }

    window.onload = function() { showTab(0); };
</script>");
            sb.AppendLine("</head><body>");
            sb.AppendLine("<div id='page-title'>" + WebUtility.HtmlEncode(logPrefix) + "</div>");
            sb.AppendLine("<div>");
            // Counts headers across all three passes, so each header gets the index that its panel
            // later gets from fileIdx.
            int tabIdx = 0;
            List<string> orderedFiles = new List<string>();
            // The passes below take files out of this copy, so _filePaths stays whole for another Export.
            List<string> filePaths = new List<string>(_filePaths);

            // 1. "upgrade", "rollback" 둘 다 포함하지 않는 파일
            foreach (var filePath in new List<string>(filePaths))
            {
                // Only the file name is tested, so a folder named upgrade doesn't move a file into
                // the second pass.
                string fileName = Path.GetFileName(filePath);
                if (fileName.IndexOf("rollback", StringComparison.OrdinalIgnoreCase) < 0 &&
                    fileName.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    string tabName = GetTabName(fileName, tabIdx);
                    sb.AppendFormat("<div class='tab' onclick='showTab({0})'>{1}</div>", tabIdx, tabName);
                    orderedFiles.Add(filePath);
                    // Removing by value still works with duplicate paths: each duplicate is
                    // visited in the copy and removes one occurrence, so each one gets its own
                    // tab.
                    filePaths.Remove(filePath);
                    tabIdx++;
                }
            }

            // 2. "upgrade"가 들어간 파일
            foreach (var filePath in new List<string>(filePaths))
            {
                string fileName = Path.GetFileName(filePath);
                // A name containing both words lands here, not in the rollback pass. After the
                // first pass, every remaining name contains at least one of the words, so passes
                // two and three place every file.
                if (fileName.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string tabName = GetTabName(fileName, tabIdx);
                    sb.AppendFormat("<div class='tab' onclick='showTab({0})'>{1}</div>", tabIdx, tabName);
                    orderedFiles.Add(filePath);
                    filePaths.Remove(filePath);
                    tabIdx++;
                }
            }

            // 3. "rollback"이 들어간 나머지 파일
            foreach (var filePath in new List<string>(filePaths))
            {
                string fileName = Path.GetFileName(filePath);
                if (fileName.IndexOf("rollback", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string tabName = GetTabName(fileName, tabIdx);
                    sb.AppendFormat("<div class='tab' onclick='showTab({0})'>{1}</div>", tabIdx, tabName);
                    orderedFiles.Add(filePath);
                    filePaths.Remove(filePath);
                    tabIdx++;
                }
            }

            sb.AppendLine("</div>");

            for (int fileIdx = 0; fileIdx < orderedFiles.Count; fileIdx++)
            {
                string logFilePath = orderedFiles[fileIdx];
                string[] lines;
                // FileShare.ReadWrite lets a log be opened while another process still holds it
                // open for writing.
                using (var fs = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    List<string> lineList = new List<string>();
                    string l;
                    while ((l = sr.ReadLine()) != null)
                        lineList.Add(l);
                    lines = lineList.ToArray();
                }

                // showTab finds panels by class order, not by this id.
                sb.AppendFormat("<div class='tab-content' id='tab{0}'>", fileIdx);
                foreach (string line in lines)
                {
                    // 라인 배경색 + 라인 내 모든 색상 규칙 적용
                    string lineColor = GetLineColor(line);
                    // The line is HTML-encoded before colouring, so the config regexes run against
                    // encoded text: a rule meant to match "<" must match "&lt;" instead.
                    string lineHtmlContent = ApplyAllColors(WebUtility.HtmlEncode(line));
                    // The background is chosen from the raw line, so line rules see the real
                    // characters, unlike the inline rules, which see encoded text; it is
                    // transparent when no rule matches.
                    sb.AppendFormat("<div class='line' style='background:{0};'>{1}</div>", lineColor, lineHtmlContent);
                }
                sb.AppendLine("</div>");
            }
            sb.AppendLine("</body></html>");
            // Encoding.UTF8 matches the charset declared in the head; an existing file at the path
            // is replaced.
            File.WriteAllText(outputHtmlPath, sb.ToString(), Encoding.UTF8);
        }

        // 탭 네이밍 함수
        private string GetTabName(string fileName, int index)
        {
            // Suffixes are tested from most specific to least, and the first match wins. For
            // example, setup.upgrade.log fails every earlier suffix, then matches upgrade.log
            // before the generic .log test. A name without a .log ending gets a 1-based label, so
            // index 2 gives Tab 3.
            if (fileName.EndsWith("upgrade_000_wixmsi.msi.log", StringComparison.OrdinalIgnoreCase)) return "MSI Upgrade Log";
            else if (fileName.EndsWith("wixmsi.msi_rollback.log", StringComparison.OrdinalIgnoreCase)) return "MSI Rollback Log";
            else if (fileName.EndsWith("wixmsi.msi.log", StringComparison.OrdinalIgnoreCase)) return "MSI Log";
            else if (fileName.EndsWith("upgrade_000_wixmsi.msi.dorvetro.log", StringComparison.OrdinalIgnoreCase)) return "DORVETRO MSI Upgrade Log";
            else if (fileName.EndsWith("msi_rollback.dorvetro.log", StringComparison.OrdinalIgnoreCase)) return "DORVETRO MSI Rollback Log";
            else if (fileName.EndsWith("msi.dorvetro.log", StringComparison.OrdinalIgnoreCase)) return "DORVETRO MSI Log";
            else if (fileName.EndsWith("upgrade-dorvetro.log", StringComparison.OrdinalIgnoreCase)) return "Main Upgrade Log";
            else if (fileName.EndsWith("dorvetro.log", StringComparison.OrdinalIgnoreCase)) return "Main Log";
            else if (fileName.EndsWith("upgrade_000_wixmsi.msi.dorvetro.setupapi.dev.log", StringComparison.OrdinalIgnoreCase)) return "DORVETRO SetupAPI Upgrade Log";
            else if (fileName.EndsWith("_rollback.dorvetro.setupapi.dev.log", StringComparison.OrdinalIgnoreCase)) return "DORVETRO SetupAPI Rollback Log";
            else if (fileName.EndsWith("dorvetro.setupapi.dev.log", StringComparison.OrdinalIgnoreCase)) return "DORVETRO SetupAPI Log";
            else if (fileName.EndsWith("upgrade.log", StringComparison.OrdinalIgnoreCase)) return "Wix Upgrade Log";
            else if (fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) return "Wix Log";
            else return string.Format("Tab {0}", index + 1);
        }

        // 라인 전체에 대한 ExpressionColors + WordColors + DateTimeColor를 모두 적용하는 함수
        private string ApplyAllColors(string line)
        {
            // 1. 정규식 색상(Context 규칙) 표현식이 있다면 먼저 적용
            if (_colorConfig?.ExpressionColors != null)
            {
                foreach (var rule in _colorConfig.ExpressionColors)
                {
                    if (!string.IsNullOrEmpty(rule.Expression) && !string.IsNullOrEmpty(rule.Color))
                    {
                        // Rules apply in sequence to the already-modified line; ColorMatches keeps
                        // a later rule out of the span markup added by an earlier one.
                        line = ColorMatches(line, rule.Expression, RegexOptions.None, rule.Color);
                    }
                }
            }

            // 2. 날짜/시간 패턴에 DateTimeColor 적용
            if (!string.IsNullOrEmpty(_colorConfig?.DateTimeColor))
            {
                var dtPattern = @"(\d{1,2}:\d{2}:\d{2}:\d{3}|\d{1,2}/\d{1,2}/\d{4}\s+\d{1,2}:\d{2}:\d{2}\s*(AM|PM)?)";
                // The whole match is wrapped, so both the clock form such as 10:24:19:140 and the
                // date form such as 7/24/2025 2:15:04 PM are coloured whole.
                line = ColorMatches(line, dtPattern, RegexOptions.None, _colorConfig.DateTimeColor);
            }

            // 3. WordColors: 단어 치환/색상 적용
            if (_colorConfig?.WordColors != null)
            {
                // Word spans are added last, so a word inside an expression or date span gets its
                // own inner span, and the inner span's colour is the one shown.
                foreach (var kv in _colorConfig.WordColors)
                {
                    // Escape makes the key literal, and with IgnoreCase and the \b boundaries a
                    // key "fail" colours FAIL and Fail but not the fail inside failed.
                    var wordPattern = Regex.Escape(kv.Key);
                    var color = kv.Value;
                    line = ColorMatches(line, @"\b" + wordPattern + @"\b", RegexOptions.IgnoreCase, color);
                }
            }

            return line;
        }

        // Markup already in the line (tags from earlier rules, numeric entities from encoding) is
        // matched first and kept as it is, so a rule wraps only the log's own text.
        private static string ColorMatches(string line, string pattern, RegexOptions options, string color)
        {
            // Both branches sit in one regex, and at each position the markup branch is tried
            // first, so a tag or a numeric entity such as &#39; (an encoded apostrophe) is
            // consumed whole and returned unchanged. Without it, the date rule's \d could colour
            // the 39, or a word rule for color could match inside style='color:...'. The options
            // also reach the markup branch, which contains no letters, so IgnoreCase doesn't
            // change it.
            return Regex.Replace(line, @"(?<markup><[^>]*>|&#\d+;)|" + pattern,
                m => m.Groups["markup"].Success ? m.Value : $"<span style='color:{color};'>{m.Value}</span>", options);
        }

        // 라인별 색상 결정 함수
        private string GetLineColor(string line)
        {
            if (_colorConfig?.LineRules != null)
            {
                // The first rule whose expression matches anywhere in the line sets the
                // background, so the order of rules in the JSON is their priority.
                foreach (var rule in _colorConfig.LineRules)
                {
                    if (Regex.IsMatch(line, rule.Expression))
                        return rule.Color;
                }
            }
            return "transparent";
        }

        private string ApplyWordColors(string line)
        {
            if (_colorConfig?.WordColors != null)
            {
                foreach (var kv in _colorConfig.WordColors)
                {
                    var wordPattern = Regex.Escape(kv.Key);
                    var color = kv.Value;
                    line = Regex.Replace(
                        line,
                        @"\b" + wordPattern + @"\b",
                        $"<span style='color:{color};'>$0</span>");
                }
            }
            return line;
        }

        private string ApplyDateTimeColor(string line)
        {
            string dateTimeColor = string.IsNullOrEmpty(_colorConfig?.DateTimeColor) ? "lime" : _colorConfig.DateTimeColor;
            // 예시: 10:24:19:140, 7/24/2025 2:15:04 PM
            var dtRegex = new Regex(@"(\d{1,2}:\d{2}:\d{2}:\d{3}|\d{1,2}/\d{1,2}/\d{4}\s+\d{1,2}:\d{2}:\d{2}\s*(AM|PM)?)");
            return dtRegex.Replace(line, $"<span style='color:{dateTimeColor};'>$0</span>");
        }

        private string ApplyExpressionColors(string line)
        {
            if (_colorConfig?.ExpressionColors != null)
            {
                foreach (var rule in _colorConfig.ExpressionColors)
                {
                    if (!string.IsNullOrEmpty(rule.Expression) && !string.IsNullOrEmpty(rule.Color))
                    {
                        var regex = new Regex(rule.Expression);
                        line = regex.Replace(line, m => $"<span style='color:{rule.Color};'>{m.Value}</span>");
                    }
                }
            }
            return line;
        }
    }
}
