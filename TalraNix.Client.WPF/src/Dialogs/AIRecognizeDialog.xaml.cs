/*
 * Shows recognition candidates and an optional weight, then reports the user's choice through two
 * properties and DialogResult. Picking a candidate sets SelectedCandidate, and "not in list" sets
 * IsNotInList with no candidate. Cancel clears both and returns false, so callers tell the three
 * outcomes apart by DialogResult together with IsNotInList.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TalraNix.Client.WPF.Dialogs
{
    public partial class AIRecognizeDialog : Window
    {
        /// <summary>用户选中的候选商品</summary>
        public RecognizeCandidate SelectedCandidate { get; private set; }

        /// <summary>用户选择了“不在列表中”</summary>
        public bool IsNotInList { get; private set; }

        public AIRecognizeDialog(List<RecognizeCandidate> candidates, double weight)
        {
            InitializeComponent();

            // A weight of zero or less leaves the weight text as defined in XAML; 1.2 shows as
            // 1.200 kg.
            if (weight > 0)
            {
                txtWeight.Text = $"重量: {weight:F3} kg";
            }

            itemsCandidates.ItemsSource = candidates;
        }

        private void Candidate_Click(object sender, RoutedEventArgs e)
        {
            // Each candidate button carries its RecognizeCandidate in Tag; clicks from anything
            // else are ignored.
            if (sender is Button btn && btn.Tag is RecognizeCandidate candidate)
            {
                SelectedCandidate = candidate;
                IsNotInList = false;
                DialogResult = true;
                Close();
            }
        }

        private void BtnNotInList_Click(object sender, RoutedEventArgs e)
        {
            SelectedCandidate = null;
            IsNotInList = true;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            SelectedCandidate = null;
            IsNotInList = false;
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// AI识别候选商品
    /// </summary>
    public class RecognizeCandidate
    {
        public string Plu { get; set; }
        public string Name { get; set; }
        public double Price { get; set; }
        public string Confidence { get; set; }
        /// <summary>识别请求 ID</summary>
        public string RequestId { get; set; }
    }
}
