/*
 * Collects a number from on-screen keys or the physical keyboard, with both routed through
 * HandleDigitInput, which keeps the raw text in _inputValue. Entry allows at most 8 integer
 * digits, 2 decimal places and one dot. Confirm parses the text and applies the mode's range
 * check: 1–100 for discount mode, otherwise greater than zero, or zero or more when zero is
 * allowed. A valid confirm returns the unchanged text in ResultValue. Every cancel path leaves it
 * null and sets DialogResult false, which closes the modal window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 触摸数字输入对话框 - 用于折扣、雪柜等需要数字输入的场景
    /// </summary>
    public partial class NumPadDialog : Window
    {
        /// <summary>输入结果值（null表示用户取消）</summary>
        public string ResultValue { get; private set; }
        
        /// <summary>
        /// The raw typed text, returned exactly as it stands, e.g. "5." is not normalized.
        /// </summary>
        private string _inputValue = "";
        private bool _hasDot = false;
        /// <summary>
        /// False until the first digit or dot, which then replaces any default instead of appending
        /// to it.
        /// </summary>
        private bool _isDefaultCleared = false;
        private bool _isDiscountMode = false;
        private bool _allowZero = false;
        private bool _allowDecimal = true;

        /// <summary>
        /// 创建数字输入对话框
        /// </summary>
        /// <param name="title">标题</param>
        /// <param name="hintText">提示文本（如：库房、折扣）</param>
        /// <param name="defaultValue">默认值</param>
        /// <param name="isDiscountMode">是否为折扣模式（影响验证规则）</param>
        /// <param name="disablePercent">收银台用：折扣率输入（同折扣模式，1-100 校验）</param>
        /// <param name="allowDecimal">收银台用：是否允许输入小数点</param>
        /// <param name="allowCash">收银台用：金额允许为 0（改价赠送、数量 0 删除、整单优惠 0 取消）</param>
        public NumPadDialog(string title, string hintText, string defaultValue = "", bool isDiscountMode = false, bool allowZero = false,
            bool disablePercent = false, bool allowDecimal = true, bool allowCash = true)
        {
            InitializeComponent();
            
            TitleText.Text = title;
            HintLabel.Text = hintText;
            // disablePercent only forces discount mode on; passing false keeps whatever
            // isDiscountMode says.
            if (disablePercent) isDiscountMode = true;
            _isDiscountMode = isDiscountMode;
            // Because allowCash defaults to true, zero is accepted unless the caller passes false
            // for both allowZero and allowCash.
            _allowZero = allowZero || allowCash;
            _allowDecimal = allowDecimal;
            
            if (isDiscountMode)
            {
                PrefixSymbol.Text = "";
                UnitLabel.Visibility = Visibility.Visible;
            }
            
            // 设置默认值
            if (!string.IsNullOrEmpty(defaultValue))
            {
                _inputValue = defaultValue;
                // The default is not checked against the digit limits. Any digit or dot typed
                // afterwards clears it anyway, but a confirm made straight away returns it.
                _hasDot = defaultValue.Contains(".");
                UpdateDisplay();
            }
            
            KeyDown += NumPadDialog_KeyDown;
            
            // 窗口显示后立即聚焦，确保键盘事件正确捕获
            Loaded += (s, e) => { Activate(); Focus(); Keyboard.Focus(this); };
        }
        
        /// <summary>
        /// 键盘事件处理
        /// </summary>
        private void NumPadDialog_KeyDown(object sender, KeyEventArgs e)
        {
            // ESC取消
            if (e.Key == Key.Escape)
            {
                // Assigning DialogResult on a modal window closes it.
                ResultValue = null;
                DialogResult = false;
                return;
            }
            
            // Enter确认
            if (e.Key == Key.Return)
            {
                // Reuses the confirm handler, which ignores its sender and args.
                ConfirmBtn_Click(null, null);
                return;
            }
            
            // Backspace退格
            if (e.Key == Key.Back)
            {
                Backspace_Click(null, null);
                return;
            }
            
            // 数字键 D0-D9（WPF的Key.ToString()返回"D1"而非"1"）
            string keyString = e.Key.ToString();
            // Only keys named "D0" to "D9" match here; NumPad0–NumPad9 have longer names and go
            // unhandled.
            if (keyString.StartsWith("D") && keyString.Length == 2)
            {
                string digit = keyString.Substring(1);
                HandleDigitInput(digit);
                return;
            }
            
            // 小数点键：Decimal(数字键盘) / OemPeriod(键盘主区)
            if (keyString == "OemPeriod" || keyString == "Decimal")
            {
                HandleDigitInput(".");
                return;
            }
        }
        
        /// <summary>
        /// 数字按钮点击
        /// </summary>
        private void NumKey_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // Tag takes priority over Content, so a key's label can differ from what it types.
                string digit = btn.Tag?.ToString() ?? btn.Content?.ToString();
                if (!string.IsNullOrEmpty(digit))
                {
                    HandleDigitInput(digit);
                }
            }
            
            // 重新获取键盘焦点，确保连续按键正常工作
            Focus();
            Keyboard.Focus(this);
        }
        
        /// <summary>
        /// 处理数字/小数点输入（统一逻辑）
        /// </summary>
        private void HandleDigitInput(string digit)
        {
            // 第一次输入时清除默认值
            if (!_isDefaultCleared)
            {
                // Any preset value is dropped rather than appended to. The flag set below stops
                // this from happening more than once.
                _inputValue = "";
                _hasDot = false;
                _isDefaultCleared = true;
            }
            
            if (digit == ".")
            {
                // 小数点只能有一个
                if (_hasDot || !_allowDecimal) return;
                if (_inputValue == "") _inputValue = "0";
                _inputValue += ".";
                _hasDot = true;
            }
            else
            {
                // 数字输入验证
                if (_hasDot)
                {
                    // 小数点后最多2位
                    int dotIndex = _inputValue.IndexOf('.');
                    // Example: "12.3" has length 4 and dotIndex 2, so 1 decimal place and one more
                    // digit is allowed; "12.34" blocks further digits.
                    int decimalPlaces = _inputValue.Length - dotIndex - 1;
                    if (decimalPlaces >= 2) return;
                }
                else
                {
                    // 整数部分最多8位（排除负号）
                    string absValue = _inputValue.StartsWith("-") ? _inputValue.Substring(1) : _inputValue;
                    if (absValue.Length >= 8) return;
                }
                
                // Replaces a lone "0", so "0" then "5" gives "5"; "0." then "5" appends to "0.5".
                if (_inputValue == "0" && digit != ".")
                {
                    _inputValue = digit;
                }
                else
                {
                    _inputValue += digit;
                }
            }
            UpdateDisplay();
        }
        
        /// <summary>
        /// 退格按钮点击
        /// </summary>
        private void Backspace_Click(object sender, RoutedEventArgs e)
        {
            if (_inputValue.Length > 0)
            {
                // Removing the dot clears the flag so another dot can be typed.
                if (_inputValue[_inputValue.Length - 1] == '.')
                {
                    _hasDot = false;
                }
                // Backspace does not mark the default as cleared. Example: default "12", Backspace
                // gives "1", then typing 3 gives "3", not "13".
                _inputValue = _inputValue.Substring(0, _inputValue.Length - 1);
            }
            UpdateDisplay();
        }

        /// <summary>
        /// 更新显示
        /// </summary>
        private void UpdateDisplay()
        {
            // An empty input displays "0", yet confirm treats it as a cancel.
            DisplayText.Text = string.IsNullOrEmpty(_inputValue) ? "0" : _inputValue;
        }
        
        /// <summary>
        /// 确认按钮点击
        /// </summary>
        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            // Empty input cancels and does not return zero.
            if (string.IsNullOrEmpty(_inputValue))
            {
                ResultValue = null;
                DialogResult = false;
                return;
            }
            
            // 验证输入有效性
            if (!decimal.TryParse(_inputValue, out decimal value))
            {
                MessageBox.Show("请输入有效的数字", "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // 折扣模式验证：1-100之间
            if (_isDiscountMode)
            {
                // The range is inclusive, and allowZero plays no part in discount mode.
                if (value < 1 || value > 100)
                {
                    MessageBox.Show("折扣率应在1-100之间", "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                // 金额模式验证：allowZero=true 时允许 0（如扫码一口价0元），否则要求>0
                if (_allowZero ? value < 0 : value <= 0)
                {
                    MessageBox.Show(_allowZero ? "金额不能为负数" : "金额必须大于0", "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            
            ResultValue = _inputValue;
            DialogResult = true;
        }
        
        /// <summary>
        /// 取消按钮点击
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            ResultValue = null;
            DialogResult = false;
        }
        
        /// <summary>
        /// 拖拽移动对话框
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, and the check keeps other buttons from
            // triggering it.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
        
        /// <summary>
        /// 关闭按钮 - 复用取消逻辑
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Ends the dialog exactly as CancelBtn_Click does.
            ResultValue = null;
            DialogResult = false;
        }
    }
}
