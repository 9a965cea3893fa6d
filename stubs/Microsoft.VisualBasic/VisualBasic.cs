// Stand-in for the Microsoft.VisualBasic runtime, which Mono from Debian's packages does not have.
// It holds only the members that Handle404 calls, with the signatures of .NET Framework 4.8, and is
// copied beside Handle404.dll only where that runs on Mono (example/bin and the tests); IIS uses the real one.
using System;
using System.Globalization;

namespace Microsoft.VisualBasic
{
    public enum CompareMethod
    {
        Binary = 0,
        Text = 1
    }

    public static class Strings
    {
        private static StringComparison Comparison(CompareMethod Compare)
        {
            return Compare == CompareMethod.Text ? StringComparison.CurrentCultureIgnoreCase : StringComparison.Ordinal;
        }

        public static int StrComp(string String1, string String2, CompareMethod Compare = CompareMethod.Binary)
        {
            return Math.Sign(string.Compare(String1 ?? "", String2 ?? "", Comparison(Compare)));
        }

        public static string Left(string str, int Length)
        {
            string ret = str ?? "";
            return ret.Substring(0, Math.Min(Length, ret.Length));
        }

        public static string Right(string str, int Length)
        {
            string ret = str ?? "";
            return ret.Substring(Math.Max(ret.Length - Length, 0));
        }

        public static string Mid(string str, int Start)
        {
            string ret = str ?? "";
            return Start > ret.Length ? "" : ret.Substring(Start - 1);
        }

        public static int Len(string Expression)
        {
            return Expression == null ? 0 : Expression.Length;
        }

        public static string Trim(string str)
        {
            return (str ?? "").Trim(' ');
        }

        public static string UCase(string Value)
        {
            return Value?.ToUpper();
        }

        /// <summary>1-based position of String2 in String1, 0 where it is not found</summary>
        public static int InStr(string String1, string String2, CompareMethod Compare = CompareMethod.Binary)
        {
            return Len(String1) == 0 ? 0 : String1.IndexOf(String2 ?? "", Comparison(Compare)) + 1;
        }

        /// <summary>The text from Start on, with at most Count (-1: all) occurrences of Find replaced</summary>
        public static string Replace(string Expression, string Find, string Replacement, int Start = 1, int Count = -1, CompareMethod Compare = CompareMethod.Binary)
        {
            string ret = Mid(Expression, Start);
            int pos = 0;
            while (Count != 0 && Len(Find) > 0 && (pos = ret.IndexOf(Find, pos, Comparison(Compare))) >= 0)
            {
                ret = ret.Substring(0, pos) + Replacement + ret.Substring(pos + Find.Length);
                pos += Len(Replacement);
                Count--;
            }
            return ret;
        }

        public static string Format(object Expression, string Style = "")
        {
            IFormattable value = Expression as IFormattable;
            // Style goes to ToString unchanged, so this stub does not recognize VB's named formats
            // such as "Short Date" or "Currency", which VB's Format does.
            return value != null ? value.ToString(Style, null) : Convert.ToString(Expression);
        }
    }

    public static class DateAndTime
    {
        public static DateTime Today => DateTime.Today;

        public static DateTime Now => DateTime.Now;
    }

    public static class Conversion
    {
        /// <summary>The number that the text begins with, after leading blanks; 0 when there is none</summary>
        public static double Val(string InputStr)
        {
            string text = (InputStr ?? "").TrimStart();
            int end = text.Length > 0 && (text[0] == '-' || text[0] == '+') ? 1 : 0;
            bool point = false;
            // VB's Val skips blanks inside the number and reads exponents and &H or &O prefixes.
            // This loop stops at the first other character, so " 1 2" gives 1 here but 12 in VB.
            while (end < text.Length && ((text[end] >= '0' && text[end] <= '9') || (text[end] == '.' && !point)))
            {
                point |= text[end] == '.';
                end++;
            }
            double ret;
            return double.TryParse(text.Substring(0, end), NumberStyles.Float, CultureInfo.InvariantCulture, out ret) ? ret : 0;
        }
    }

    /// <summary>The Err object: the exception that ProjectData.SetProjectError set on this thread</summary>
    public sealed class ErrObject
    {
        internal Exception Exception;

        internal ErrObject()
        {
        }

        public int Number
        {
            get
            {
                if (Exception == null) return 0;
                if (Exception is NullReferenceException) return 91;
                if (Exception is InvalidCastException) return 13;
                if (Exception is OverflowException) return 6;
                if (Exception is IndexOutOfRangeException) return 9;
                if (Exception is System.IO.FileNotFoundException) return 53;
                return 5;
            }
        }

        public string Description => Exception == null ? "" : Exception.Message;
    }

    public static class Information
    {
        [ThreadStatic]
        private static ErrObject ThreadErr;

        public static ErrObject Err()
        {
            return ThreadErr ?? (ThreadErr = new ErrObject());
        }
    }
}

namespace Microsoft.VisualBasic.CompilerServices
{
    public static class ProjectData
    {
        public static void SetProjectError(Exception ex)
        {
            Information.Err().Exception = ex;
        }

        public static void ClearProjectError()
        {
            Information.Err().Exception = null;
        }
    }

    public static class Conversions
    {
        public static string ToString(DateTime Value)
        {
            // This always uses the "G" date-and-time pattern. VB's conversion leaves out a
            // midnight time and gives the date alone.
            return Value.ToString("G");
        }
    }
}
