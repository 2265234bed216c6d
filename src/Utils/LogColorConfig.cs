using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Utils
{
    /// <summary>
    /// 로그 라인/단어 단위 색상, 정규식 색상, 날짜/시간 색상 등 규칙을 담는 객체
    /// </summary>
    public class LogColorConfig
    {
        // 1. 특정 단어(키워드)별 색상: Key=단어, Value=색상명
        public Dictionary<string, string> WordColors { get; set; }

        // 2. 라인 전체 색상 규칙
        public List<LineColorRule> LineRules { get; set; }

        // 3. 로그 라인 내 날짜/시간 강조 색상
        public string DateTimeColor { get; set; }

        // 4. 임의 정규식 표현식 색상
        public List<ExpressionColorRule> ExpressionColors { get; set; }

        /// <summary>
        /// The parameterless constructor lets JavaScriptSerializer build this object; properties
        /// absent from the JSON stay null.
        /// </summary>
        public LogColorConfig() { }
    }

    /// <summary>
    /// 라인 전체 색상 규칙(정규식)
    /// </summary>
    public class LineColorRule
    {
        /// <summary>
        /// Used by GetLineColor, where the first matching rule sets the line's background.
        /// </summary>
        public string Expression { get; set; } // 정규식
        public string Color { get; set; }      // 라인 색상
    }

    /// <summary>
    /// 임의 정규식 표현식 색상 규칙
    /// </summary>
    public class ExpressionColorRule
    {
        /// <summary>
        /// Matched text is wrapped in a coloured span; rules with an empty Expression or Color are
        /// ignored.
        /// </summary>
        public string Expression { get; set; } // 임의 정규식 표현식
        public string Color { get; set; }      // 적용 색상
    }
}
