/*
 * Declares the editor kinds for a receipt field and a settable descriptor class for one field;
 * neither contains logic.
 */
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    public enum ReceiptFieldKind { Text, TextBox, Toggle, Paper, Number }

    public class ReceiptFieldDef
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Group { get; set; }
        public ReceiptFieldKind Kind { get; set; }
        public string Default { get; set; }
        public string ToggleKey { get; set; }
        public string Tip { get; set; }
    }
}
