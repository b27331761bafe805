/*
 * Turns Newtonsoft JToken values into DateTime, int, long, byte counts, double, bool and text.
 * Number parsing uses the en-US culture. A null token, an empty string or an unexpected token type
 * gives the default value: MinValue, 0, false or null. Numeric strings that don't parse throw from
 * Parse, while ToDateTime returns DateTime.MinValue for a string it can't parse. CortexClient
 * reads server codes with ToInt, times with ToDateTime and ids with ToText.
 */
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelraZo.Client
{
    /// <summary>
    /// Json 对象的扩展方法
    /// </summary>
    static class JTokenExtensions
    {
        /// <summary>
        /// 统一UTC基点时间
        /// </summary>
        static readonly DateTime UTCTimeBase = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Api 的 CultureInfo，目前是 en-us，将使用此 CultureInfo 将数字解析成 double，bool 及时间格式等
        /// </summary>
        static readonly CultureInfo CultureUS = new CultureInfo("en-us");

        /// <summary>
        /// 字节大小的正则
        /// </summary>
        static readonly Regex SizeRegex = new Regex(@"^(?<num>\d+\s*(\.\s*\d+)?)\s*(?<unit>[a-z,A-Z]*)");

        /// <summary>
        /// 将 json 对象的值转换成 DateTime，只支持 json 数值或 string 类型
        /// </summary>
        /// <param name="t">json对象</param>
        /// <returns></returns>
        public static DateTime ToDateTime(this JToken t)
        {
            // A missing property (indexer result null) gives DateTime.MinValue. CortexClient
            // treats that value as "no server time".
            if (t == null)
                return DateTime.MinValue;
            else if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) // 由于某些字段既可以为时间也可以为 0 时间，所以支持时间及数值
            {
                // Numbers are seconds since 1970-01-01 UTC. For example, 86400 gives 1970-01-02
                // 00:00:00 UTC and 0 gives the epoch itself.
                return UTCTimeBase.AddSeconds((long)t);
            }
            else if (t.Type == JTokenType.String) // API 无指定的 DateTime 格式
            {
                // Strings are parsed with the en-US culture and no style flags, and any parse
                // failure gives MinValue rather than an exception.
                string s = (string)t;
                if (string.IsNullOrEmpty(s))
                    return DateTime.MinValue;
                else if (DateTime.TryParse(s, CultureUS, DateTimeStyles.None, out DateTime result))
                    return result;
                else
                    return DateTime.MinValue;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// 将 json 对象的值转换成 int，支持 json 数值、string类型 及 null
        /// </summary>
        /// <param name="t">json对象</param>
        /// <returns></returns>
        public static int ToInt(this JToken t)
        {
            // Integer and float tokens go through the explicit JToken conversion. Strings are
            // parsed and throw on non-numbers; a decimal string such as "1.5" also throws.
            if (t == null)
                return 0;
            else if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
                return (int)t;
            else if (t.Type == JTokenType.String)
            {
                string s = (string)t;
                if (string.IsNullOrEmpty(s))
                    return 0;
                else
                    return int.Parse(s, CultureUS);
            }
            else
                return 0;
        }

        /// <summary>
        /// 将 json 对象的值转换成 long，支持 json 数值、string类型 及 null
        /// </summary>
        /// <param name="t">json对象</param>
        /// <returns></returns>
        public static long ToLong(this JToken t)
        {
            // Works like ToInt with a long result, so strings outside the int range such as
            // "5000000000" are accepted here.
            if (t == null)
                return 0L;
            else if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
                return (long)t;
            else if (t.Type == JTokenType.String)
            {
                string s = (string)t;
                if (string.IsNullOrEmpty(s))
                    return 0L;
                else
                    return long.Parse(s, CultureUS);
            }
            else
                return 0L;
        }

        /// <summary>
        /// 将 json 对象的值转换成 long（单位字节），支持 json 数值、string类型 及 null
        /// 目前 string 支持 xxx b,KB,M,G,T，不区分大小写，即使是 KB计算时还是按照1024来进行计算（非1000）
        /// </summary>
        /// <param name="t">json对象</param>
        /// <returns></returns>
        public static long ToByteSize(this JToken t)
        {
            // Numbers count as bytes. Strings are trimmed, and an empty string or "-" gives 0.
            if (t == null)
                return 0L;
            else if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
                return (long)t;
            else if (t.Type == JTokenType.String)
            {
                string s = ((string)t).Trim();
                if (string.IsNullOrEmpty(s))
                    return 0L;
                if ("-" == s)
                    return 0L;

                // The regex must match at the start of the string. "abc" doesn't, and throws
                // FormatException.
                var match = SizeRegex.Match(s);
                var numGroup = match.Groups["num"];
                var unitGroup = match.Groups["unit"];
                if (!match.Success || !numGroup.Success)
                    throw new FormatException(string.Format("Size format error: {0}", s));

                // The number is parsed as double, so fractional sizes keep their fraction until
                // the unit multiply.
                double size = double.Parse(numGroup.Value, CultureUS);
                if (!unitGroup.Success)
                    return (long)size;

                // Units are matched case-insensitively and use powers of 1024. For example, "1.5
                // MB" gives 1.5 × 1048576 = 1572864. An empty or unknown unit returns the bare
                // number: "512" gives 512 and "10 KiB" gives 10.
                switch (unitGroup.Value.ToLowerInvariant())
                {
                    case "b":
                    case "bytes":
                        return (long)size;
                    case "k":
                    case "kb":
                        return (long)(size * 1024);
                    case "m":
                    case "mb":
                        return (long)(size * 1024 * 1024);
                    case "g":
                    case "gb":
                        return (long)(size * 1024 * 1024 * 1024);
                    case "t":
                    case "tb":
                        return (long)(size * 1024 * 1024 * 1024 * 1024);
                    default:
                        return (long)size;
                }
            }
            else
                return 0L;
        }

        /// <summary>
        /// 将 json 对象的值转换成 double，支持 json 数值、string类型 及 null
        /// </summary>
        /// <param name="t">json对象</param>
        /// <returns></returns>
        public static double ToDouble(this JToken t)
        {
            // Strings are parsed with the en-US culture, so "1.5" parses and "1,5" doesn't.
            // Non-number strings throw.
            if (t == null)
                return 0d;
            else if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
                return (double)t;
            else if (t.Type == JTokenType.String)
            {
                string s = (string)t;
                if (string.IsNullOrEmpty(s))
                    return 0d;
                else
                    return double.Parse(s, CultureUS);
            }
            else
                return 0d;
        }

        /// <summary>
        /// 将 json 对象的值转换成 bool，支持 json 布尔、string类型 及 null
        /// </summary>
        /// <param name="t">json对象</param>
        /// <returns></returns>
        public static bool ToBool(this JToken t)
        {
            // Only boolean tokens and "true"/"false" strings give a value, compared
            // case-insensitively. Other strings throw, and numbers such as 1 give false.
            if (t == null)
                return false;
            else if (t.Type == JTokenType.Boolean)
                return (bool)t;
            else if (t.Type == JTokenType.String)
            {
                string s = (string)t;
                if (string.IsNullOrEmpty(s))
                    return false;
                else
                    return bool.Parse(s);
            }
            else
                return false;
        }

        /// <summary>
        /// 将 json 对象的值转换成 文本，支持所有类型
        /// </summary>
        /// <param name="t">json对象</param>
        /// <returns></returns>
        public static string? ToText(this JToken t)
        {
            // Strings are returned as they are. Other primitive values use their ToString, JSON
            // null gives null, and arrays or objects give null.
            if (t == null)
                return null;
            else if (t.Type == JTokenType.String)
                return t.Value<string>();
            else if (t is JValue jv)
            {
                var value = jv.Value;
                return value == null ? null : value.ToString();
            }
            else
                return null;
        }
    }
}
