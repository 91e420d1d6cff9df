/*
 * Holds one row of a price adjustment: the product's identity, each price as an old and new pair,
 * and references to the TextBox controls for the new values, so a single object carries both the
 * row's data and its editing controls.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace TalraNix.Client.WPF.Controls
{
    public class PriceAdjRow
    {
        public int ProductId { get; set; }
        public bool HasProduct { get; set; }
        public string ProductCode { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Unit { get; set; } = "";
        public decimal OldRetailPrice { get; set; }
        public decimal NewRetailPrice { get; set; }
        public decimal OldMemberPrice1 { get; set; }
        public decimal NewMemberPrice1 { get; set; }
        public decimal OldMemberPrice2 { get; set; }
        public decimal NewMemberPrice2 { get; set; }
        public decimal OldMemberPrice3 { get; set; }
        public decimal NewMemberPrice3 { get; set; }
        public decimal OldLastPurchasePrice { get; set; }
        public decimal NewLastPurchasePrice { get; set; }
        /// <summary>
        /// Extra prices keyed by string. These are get-only and created here, so the dictionaries
        /// are never null and are filled in place rather than replaced.
        /// </summary>
        public Dictionary<string, decimal> OldExtra { get; } = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> NewExtra { get; } = new Dictionary<string, decimal>();
        /// <summary>
        /// The control references have no initialiser, so each stays null until a caller assigns
        /// it.
        /// </summary>
        public TextBox BarcodeBox { get; set; }
        public TextBox NewRetailPriceBox { get; set; }
        public TextBox NewMemberPrice1Box { get; set; }
        public TextBox NewMemberPrice2Box { get; set; }
        public TextBox NewMemberPrice3Box { get; set; }
        public TextBox NewLastPurchasePriceBox { get; set; }
        public Dictionary<string, TextBox> NewExtraBoxes { get; } = new Dictionary<string, TextBox>();
    }
}
