/*
 * Holds one set of search options with defaults of 15 per page, "fuzzy" mode, "both" sides and
 * font size 13, and Clone returns a copy whose field lists are new List instances, so editing the
 * copy's lists leaves the original's unchanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>搜索参数设置：每页条数/模式/左右侧/字段/列表显示字段/下拉字号。</summary>
    public class SearchSetting
    {
        /// <summary>
        /// A null Fields or DisplayFields becomes an empty list in the copy, so the copy's lists
        /// are never null.
        /// </summary>
        public SearchSetting Clone()
        {
            return new SearchSetting
            {
                PageSize = PageSize,
                Mode = Mode,
                Side = Side,
                Fields = new System.Collections.Generic.List<string>(Fields ?? new System.Collections.Generic.List<string>()),
                DisplayFields = new System.Collections.Generic.List<string>(DisplayFields ?? new System.Collections.Generic.List<string>()),
                DropdownFontSize = DropdownFontSize
            };
        }
        public int PageSize { get; set; } = 15;
        public string Mode { get; set; } = "fuzzy";
        public string Side { get; set; } = "both";
        /// <summary>
        /// ToList gives each instance its own list, so instances don't share the default key
        /// collection.
        /// </summary>
        public List<string> Fields { get; set; } = SearchSettings.AllFieldKeys.ToList();
        /// <summary>列表显示字段。</summary>
        public List<string> DisplayFields { get; set; } = SearchSettings.DefaultDisplayKeys.ToList();
        /// <summary>下拉列表文字字号（px）。</summary>
        public double DropdownFontSize { get; set; } = 13;
    }
}
