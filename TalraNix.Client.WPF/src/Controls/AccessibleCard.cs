/*
 * A bordered element runs a supplied callback when it is released from a left mouse click, or when
 * Enter or Space is pressed while it has keyboard focus. It widens its border while focused. Its
 * automation peer reports it to UI Automation as a button and uses AutomationName as the
 * accessible name when that is set. The peer's Invoke queues Activate on the card's dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;


namespace TalraNix.Client.WPF.Controls
{
    /// <summary>可通过鼠标、回车键或空格键激活的卡片，并以按钮形式暴露给辅助技术。</summary>
    public class AccessibleCard : Border
    {
        private readonly Action _onActivate;
        private Thickness _normalThickness;
        public AccessibleCard(Action onActivate)
        {
            _onActivate = onActivate;
            Focusable = true;
            KeyboardNavigation.SetIsTabStop(this, true);
            Cursor = Cursors.Hand;
            KeyDown += OnCardKeyDown;
            MouseLeftButtonUp += (s, e) => Activate();
        }
        public string AutomationName { get; set; }
        public void Activate()
        {
            // Any exception from the callback is swallowed, so a failing action never reaches the
            // input handler that triggered it. A null callback does nothing.
            try { _onActivate?.Invoke(); } catch { }
        }
        private void OnCardKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                Activate();
                // Marking the key handled keeps Enter or Space from bubbling to parent elements.
                e.Handled = true;
            }
        }
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            _normalThickness = BorderThickness;
            // The focused border is uniform and built from the saved left width alone. For
            // example, a saved thickness of 2,0,2,0 becomes 3 on every side.
            BorderThickness = new Thickness(_normalThickness.Left + 1);
        }
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            // The saved thickness is restored only when its left width is above zero.
            if (_normalThickness.Left > 0) BorderThickness = _normalThickness;
        }
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new AccessibleCardPeer(this);
        }
    }
    internal class AccessibleCardPeer : FrameworkElementAutomationPeer, System.Windows.Automation.Provider.IInvokeProvider
    {
        public AccessibleCardPeer(AccessibleCard owner) : base(owner) { }
        protected override string GetClassNameCore() => "AccessibleCard";
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        protected override string GetNameCore()
        {
            // A null, empty or whitespace-only AutomationName falls back to the base peer's name.
            if (Owner is AccessibleCard c && !string.IsNullOrWhiteSpace(c.AutomationName)) return c.AutomationName;
            return base.GetNameCore();
        }
        public override object GetPattern(PatternInterface patternInterface)
        {
            if (patternInterface == PatternInterface.Invoke) return this;
            return base.GetPattern(patternInterface);
        }
        public void Invoke()
        {
            var card = (AccessibleCard)Owner;
            // A disabled card refuses invocation with ElementNotEnabledException, as UI Automation
            // expects.
            if (!card.IsEnabled) throw new System.Windows.Automation.ElementNotEnabledException();
            // BeginInvoke queues the activation, so Invoke returns before the callback runs.
            card.Dispatcher.BeginInvoke(new Action(card.Activate));
        }
    }
}
