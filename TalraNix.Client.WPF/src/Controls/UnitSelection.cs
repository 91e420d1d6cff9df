/*
 * Describes one selectable product unit, base or package, with its conversion to the base unit,
 * and builds its display text.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    public class UnitSelection
    {
        public string UnitName { get; set; } = "";
        public bool IsPackage { get; set; }
        public double ConversionRate { get; set; } = 1;
        public string Barcode { get; set; } = "";
        public string BaseUnitName { get; set; } = "";
        public double Price { get; set; }
        /// <summary>
        /// For example, package "Box" with rate 12 and base "Bottle" gives "Box（1Box=12Bottle）";
        /// "0.##" shows 1.234 as 1.23.
        /// </summary>
        public string Display
        {
            get
            {
                if (!IsPackage) return UnitName + "（基本单位）";
                return UnitName + "（1" + UnitName + "=" + ConversionRate.ToString("0.##") + BaseUnitName + "）";
            }
        }
    }

}
