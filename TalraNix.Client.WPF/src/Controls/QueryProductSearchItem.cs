/*
 * Holds one product returned by a product search and builds a one-line label for it from its name
 * and any non-empty barcode, mnemonic code and unit.
 */
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public class QueryProductSearchItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string MnemonicCode { get; set; } = "";
        public string SelfCode { get; set; } = "";
        public string Unit { get; set; } = "";
        /// <summary>
        /// Empty parts are skipped rather than leaving blank separators; for example, name "Tea",
        /// barcode "690", no mnemonic code and unit "box" give "Tea | 690 | box".
        /// </summary>
        public string DisplayName
        {
            get
            {
                string s = Name;
                if (!string.IsNullOrEmpty(Barcode))
                    s += " | " + Barcode;
                if (!string.IsNullOrEmpty(MnemonicCode))
                    s += " | " + MnemonicCode;
                if (!string.IsNullOrEmpty(Unit))
                    s += " | " + Unit;
                return s;
            }
        }
    }
}
