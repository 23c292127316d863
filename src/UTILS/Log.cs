/*
 * Records one log entry: severity, a subtype label, brief and detailed text, the calling member
 * and line, and the creation time. The static Info, Warning, Error and Exception methods build
 * entries of the matching severity. Exception turns an exception's properties into the detail
 * text. ToString gives a single line that leaves the detail text out.
 */
namespace UTILS
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Text;

    public class Log
    {
        public enum type { ERROR, WARNING, INFO }
        public const string Separator = ", ";

        public string TextBrief { get; private set; }
        public string TextDetail { get; private set; }
        public type Type { get; private set; }
        public string SubType { get; private set; }
        public string CallerMember { get; private set; }
        public int CallerLine { get; private set; }
        public DateTime Time { get; private set; }

        /// <summary>
        /// The compiler fills the caller attributes at each call site. The factory methods forward
        /// the values they received, so the entry names the code that called Info or Error, not the
        /// factory itself.
        /// </summary>
        public Log(type type, 
            string subtype, 
            string messageBrief, 
            string messageDetail = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            TextBrief = messageBrief;
            TextDetail = messageDetail;
            Type = type;
            SubType = subtype;
            CallerMember = member;
            CallerLine = line;
            Time = DateTime.Now;
        }
        public static Log Info(string subtype, string messageBrief, string messageDetail = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            return new Log(type.INFO, subtype, messageBrief, messageDetail, member, line);
        }

        public static Log Exception(string subtype, Exception e, string AdditionalInfo = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            var sb = new StringBuilder();
            string brief = null;
            string detail = null;
            // A null exception still produces an ERROR entry, with a placeholder brief and null
            // detail.
            if (null == e)
            {
                brief = "Exception is null ???";
            }
            else
            {
                if (false == string.IsNullOrEmpty(AdditionalInfo))
                {
                    sb.AppendLine(string.Format("AdditionalInfo: {0}", AdditionalInfo));
                }
                sb.AppendLine(string.Format("Source: {0}", e.Source));
                sb.AppendLine(string.Format("HResult: {0}", e.HResult));
                sb.AppendLine(string.Format("TargetSite: {0}", e.TargetSite));
                sb.AppendLine(string.Format("HelpLink: {0}", e.HelpLink));
                // The stack trace starts on its own line so that its first frame does not run on
                // after the label.
                sb.AppendLine(string.Format("StackTrace: {0} {1}", Environment.NewLine, e.StackTrace));
                if(null != e.InnerException)
                {
                    sb.AppendLine(string.Format("InnerException: {0}", e.InnerException.ToString()));
                }
                brief = e.Message;
                detail = sb.ToString();
            }
            // An empty subtype becomes "Exception" and "IO" becomes "IO.Exception".
            return new Log(type.ERROR, 
                string.IsNullOrEmpty(subtype) ? "Exception" : subtype + ".Exception",
                brief,
                detail,
                member, line);
        }

        public static Log Error(string subtype, string messageBrief, string messageDetail = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            return new Log(type.ERROR, subtype, messageBrief, messageDetail, member, line);
        }

        public static Log Warning(string subtype, string messageBrief, string messageDetail = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            return new Log(type.WARNING, subtype, messageBrief, messageDetail, member, line);
        }

        public override string ToString()
        {
            // Fields are joined with Separator in a fixed order: time, ERR/WRN/INF, subtype,
            // member, line, brief text.
            return Time.ToString("yyyy-MM-dd_hh:mm:ss.fff") + Separator + (type.ERROR == Type ? "ERR" : type.WARNING == Type ? "WRN" : "INF") + Separator + SubType + Separator + CallerMember + Separator + CallerLine + Separator + TextBrief;
        }
    }
}
