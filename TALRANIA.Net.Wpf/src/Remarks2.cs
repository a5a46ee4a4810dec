using System.Collections.Generic;
using System.Linq;

namespace TALRANIA.Net.Data
{
    /// <summary>
    /// Reads a stock's Remarks2 text: ":"-separated NAME=value fields in any order, for example
    /// "IDX=LQ45|ABX:MRG=1:PRE=0:NK=BE". IDX holds the "|"-separated index tags, MRG the margin
    /// flag, PRE the pre-opening flag, NK the special-notation codes, one letter each. A missing
    /// field reads as "".
    /// </summary>
    public static class Remarks2
    {
        static readonly Dictionary<char, string> Notation = new Dictionary<char, string>
        {
            { 'A', "Adverse audit opinion" },
            { 'B', "Bankruptcy petition" },
            { 'C', "Lawsuit to annul a settlement" },
            { 'D', "Disclaimer audit opinion" },
            { 'E', "Negative equity" },
            { 'L', "Late financial report" },
            { 'M', "Debt suspension petition" },
            { 'S', "No operating revenue" },
            { 'X', "Special monitoring" },
            { 'Y', "No annual general meeting" },
        };

        public static string GetIndex(string remarks) => Field(remarks, "IDX");

        public static string GetMarginFlag(string remarks) => Field(remarks, "MRG");

        public static string GetPreOpFlag(string remarks) => Field(remarks, "PRE");

        public static string GetNotasiKhusus(string remarks) => Field(remarks, "NK");

        /// <summary>The remark of each code, "|"-separated; an unknown code stands for itself.</summary>
        public static string GetNotasiKhususRemark(string codes)
        {
            return string.Join("|", codes.Select(c => Notation.TryGetValue(c, out string remark) ? remark : c.ToString()));
        }

        static string Field(string remarks, string name)
        {
            foreach (string field in (remarks ?? "").Split(':'))
            {
                if (field.StartsWith(name + "="))
                {
                    return field.Substring(name.Length + 1);
                }
            }
            return "";
        }
    }
}
