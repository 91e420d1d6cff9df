/*
 * Builds, on first load, a scrollable two-section form for creating or editing a member, and sends
 * it to the API. The constructor treats a null member as create mode. BuildUi then creates every
 * input in code, fills the inputs from the member and wires the save and cancel handlers, which
 * report back through OnEditDone. A readForm closure turns the inputs into a JObject, and a
 * snapshot taken right after building lets an edit PUT only the changed fields. A new member is
 * POSTed whole and may be followed by an opening balance adjustment and its audit, while the store
 * and worker drop-downs fill from the API after the form is shown.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using TalraNix.Shared;

namespace TalraNix.Client.WPF.Controls
{
    public partial class MemberEditControl : UserControl
    {
        /// <summary>编辑完成回调：保存时传 true，取消时传 false</summary>
        public Action<bool> OnEditDone;

        /// <summary>
        /// Member being edited; null in create mode, so reads of it are guarded by _isNew or a
        /// null-conditional operator.
        /// </summary>
        private readonly MemberItem _member;
        private readonly bool _isNew;
        /// <summary>
        /// Never null after construction. If it is empty, the category box has no items and save
        /// can never pass the category check.
        /// </summary>
        private readonly List<MemberCategoryOption> _categoryOptions;
        /// <summary>
        /// A null or whitespace name falls back to the default label text.
        /// </summary>
        private readonly string _customFieldName;
        /// <summary>
        /// True from just before the first save request until the finally block; while set, Save,
        /// Cancel and Escape all do nothing.
        /// </summary>
        private bool _saving;

        public MemberEditControl(MemberItem member, List<MemberCategoryOption> categoryOptions, string customFieldName)
        {
            // Must run before BuildUi, which adds everything into the RootGrid created here.
            InitializeComponent();
            _member = member;
            _isNew = member == null;
            _categoryOptions = categoryOptions ?? new List<MemberCategoryOption>();
            _customFieldName = string.IsNullOrWhiteSpace(customFieldName) ? "自定义字段" : customFieldName;

            // The form is built on Loaded rather than here. Loaded can fire again when the control
            // re-enters the visual tree, which is why BuildUi guards against a second build.
            Loaded += (s, e) => BuildUi();
            // PreviewKeyDown tunnels from the root, so Escape is seen here before a focused
            // TextBox or ComboBox can handle it.
            PreviewKeyDown += (s, e) =>
            {
                if (!_saving && e.Key == Key.Escape)
                    OnEditDone?.Invoke(false);
            };
        }

        private void BuildUi()
        {
            // A non-empty RootGrid means the form already exists; building again would stack a
            // second copy of every input.
            if (RootGrid.Children.Count > 0)
                return;

            // The same horizontal padding is used for the form and the button bar so that their
            // edges line up.
            double pad = 24;
            var mainPanel = new StackPanel { Margin = new Thickness(pad, 20, pad, 0) };

            // === 标题：基本资料 ===
            mainPanel.Children.Add(SectionTitle("基本资料"));

            // 两列布局：左列 + 右列
            var columns = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            // Two equal star columns split the available width evenly between the left and right
            // panels.
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // --- 左列 ---
            var leftPanel = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };

            leftPanel.Children.Add(MakeLabel("会员类别", true));
            // Only options with a positive Id are offered, because readForm and the save check
            // treat 0 as "no category".
            var editCategoryOptions = new List<MemberCategoryOption>();
            foreach (var o in _categoryOptions)
            {
                if (o.Id > 0) editCategoryOptions.Add(o);
            }
            // Edit mode preselects the member's CategoryId. Create mode passes null, which
            // MakeComboBox skips, so no category is selected at first.
            var categoryBox = MakeComboBox(editCategoryOptions, "Display", "Id", _isNew ? null : (object)_member.CategoryId);
            categoryBox.Margin = new Thickness(0, 0, 0, 12);
            leftPanel.Children.Add(categoryBox);

            // Read-only preview of the member code. It is not read by readForm, so it is never
            // sent to the API.
            var memberCodeBox = MakeTextBox(_isNew ? "" : _member.MemberCode);
            memberCodeBox.IsReadOnly = true;
            memberCodeBox.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextSecondary");
            leftPanel.Children.Add(MakeLabel("会员编码"));
            leftPanel.Children.Add(memberCodeBox);

            // Attached after the preselection above, so building the form does not overwrite the
            // stored member code; the handler reacts only to later selection changes.
            categoryBox.SelectionChanged += (s, ev) =>
            {
                // SelectedValue holds a boxed int; the as int? cast yields null when nothing is
                // selected.
                var selCatId = categoryBox.SelectedValue as int?;
                if (selCatId != null && selCatId > 0)
                {
                    // Looks up the chosen category's Code. An unknown id gives "", so the preview
                    // becomes just "00001".
                    var code = editCategoryOptions.Find(c => c.Id == selCatId.Value)?.Code ?? "";
                    if (_isNew)
                    {
                        // For example, a category with Code "VIP" shows "VIP00001".
                        memberCodeBox.Text = code + "00001";
                        memberCodeBox.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextSecondary");
                    }
                    else if (selCatId.Value != _member.CategoryId)
                    {
                        memberCodeBox.Text = code + "00001";
                        // The Warning brush marks an existing member being moved to another
                        // category. Choosing the original category again runs the next branch and
                        // restores the stored code.
                        memberCodeBox.Foreground = ThemeManager.Brush("Warning");
                    }
                    else
                    {
                        memberCodeBox.Text = _member.MemberCode;
                        memberCodeBox.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextSecondary");
                    }
                }
                else
                {
                    // With no positive selection the preview is cleared.
                    memberCodeBox.Text = "";
                }
            };

            // The SelectionChanged handler was not attached when MakeComboBox set the selection,
            // so in create mode the preview is filled here from any category that is already
            // selected.
            int initCatId = 0;
            if (_isNew)
            {
                var v = categoryBox.SelectedValue;
                if (v is int) { initCatId = (int)v; }
                if (initCatId > 0)
                {
                    var opt = editCategoryOptions.Find(c => c.Id == initCatId);
                    // If the option is not found, the null Code concatenates as empty and the text
                    // becomes "00001".
                    memberCodeBox.Text = (opt?.Code) + "00001";
                }
            }

            leftPanel.Children.Add(MakeLabel("姓名"));
            var nameBox = MakeTextBox(_isNew ? "" : _member.Name);
            nameBox.Margin = new Thickness(0, 0, 0, 12);
            leftPanel.Children.Add(nameBox);

            leftPanel.Children.Add(MakeLabel("身份证号"));
            var idCardBox = MakeTextBox(_isNew ? "" : (_member.IdCard ?? ""));
            idCardBox.Margin = new Thickness(0, 0, 0, 12);
            leftPanel.Children.Add(idCardBox);

            leftPanel.Children.Add(MakeLabel("证件姓名"));
            var idNameBox = MakeTextBox(_isNew ? "" : (_member.IdName ?? ""));
            idNameBox.Margin = new Thickness(0, 0, 0, 12);
            leftPanel.Children.Add(idNameBox);

            leftPanel.Children.Add(MakeLabel("手机号"));
            var phoneBox = MakeTextBox(_isNew ? "" : _member.Phone);
            phoneBox.Margin = new Thickness(0, 0, 0, 12);
            leftPanel.Children.Add(phoneBox);

            leftPanel.Children.Add(MakeLabel("性别"));
            var genderBox = new ComboBox { FontSize = 13, Padding = new Thickness(8, 6, 8, 6), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 12) };
            // The empty entry stands for "unset". A stored gender that is not in this list leaves
            // nothing selected, and readForm then reports "".
            genderBox.ItemsSource = new[] { "", "男", "女" };
            genderBox.SelectedItem = _isNew ? "" : (_member.Gender ?? "");
            genderBox.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "InputBg");
            genderBox.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "InputFg");
            genderBox.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "InputBorder");
            leftPanel.Children.Add(genderBox);

            // The label uses the configurable custom field name; the value is sent as customField.
            leftPanel.Children.Add(MakeLabel(_customFieldName));
            var customFieldBox = MakeTextBox(_isNew ? "" : (_member.CustomField ?? ""));
            customFieldBox.Margin = new Thickness(0, 0, 0, 12);
            leftPanel.Children.Add(customFieldBox);

            Grid.SetColumn(leftPanel, 0);
            columns.Children.Add(leftPanel);

            // --- 右列 ---
            var rightPanel = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };

            rightPanel.Children.Add(MakeLabel("会员卡号"));
            var cardNoBox = MakeTextBox(_isNew ? "" : _member.CardNo);
            cardNoBox.Margin = new Thickness(0, 0, 0, 12);
            rightPanel.Children.Add(cardNoBox);

            rightPanel.Children.Add(MakeLabel("卡面卡号"));
            var cardFaceNoBox = MakeTextBox(_isNew ? "" : _member.CardFaceNo);
            cardFaceNoBox.Margin = new Thickness(0, 0, 0, 12);
            rightPanel.Children.Add(cardFaceNoBox);

            rightPanel.Children.Add(MakeLabel("会员卡有效期"));
            // The expiry date is free text and is sent exactly as typed after trimming, with no
            // date parsing.
            var cardExpireDateBox = MakeTextBox(_isNew ? "" : _member.CardExpireDate);
            cardExpireDateBox.Margin = new Thickness(0, 0, 0, 12);
            rightPanel.Children.Add(cardExpireDateBox);

            rightPanel.Children.Add(MakeLabel("备注"));
            var remarkBox = MakeTextBox(_isNew ? "" : (_member.Remark ?? ""));
            // A fixed height together with AcceptsReturn and wrapping makes the remark a
            // multi-line box; newlines are kept apart from trimming at the ends.
            remarkBox.Height = 72;
            remarkBox.AcceptsReturn = true;
            remarkBox.TextWrapping = TextWrapping.Wrap;
            remarkBox.VerticalContentAlignment = VerticalAlignment.Top;
            remarkBox.Margin = new Thickness(0, 0, 0, 12);
            rightPanel.Children.Add(remarkBox);

            rightPanel.Children.Add(MakeLabel("unid"));
            var unidBox = MakeTextBox(_isNew ? "" : _member.Unid);
            unidBox.Margin = new Thickness(0, 0, 0, 12);
            rightPanel.Children.Add(unidBox);

            Grid.SetColumn(rightPanel, 1);
            columns.Children.Add(rightPanel);

            mainPanel.Children.Add(columns);

            // === 标题：档案资料 ===
            mainPanel.Children.Add(SectionTitle("档案资料"));

            var columns2 = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            columns2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            columns2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var leftPanel2 = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            // The _member?.X arguments are null in create mode, and AddTextControl ignores the
            // value then anyway.
            var pinyinBox = AddTextControl(leftPanel2, "拼音", _member?.Pinyin);
            var birthdayBox = AddTextControl(leftPanel2, "生日", _member?.Birthday);

            leftPanel2.Children.Add(MakeLabel("发卡门店"));
            // Items are IdName objects, so the displayed text is Name and SelectedValue is the int
            // Id.
            var cardStoreBox = new ComboBox { Height = 32, Margin = new Thickness(0, 0, 0, 12), DisplayMemberPath = "Name", SelectedValuePath = "Id" };
            cardStoreBox.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "InputBg");
            cardStoreBox.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "InputFg");
            cardStoreBox.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "InputBorder");
            // Seed list shown until the stores load. Id 0 means "not filled", and in edit mode a
            // placeholder entry lets the saved store id be selected right away.
            var cardStoreItems = new List<IdName> { new IdName { Id = 0, Name = "未填" } };
            if (!_isNew && _member.CardStoreId > 0)
                cardStoreItems.Add(new IdName { Id = _member.CardStoreId, Name = "当前门店 #" + _member.CardStoreId });
            cardStoreBox.ItemsSource = cardStoreItems;
            // In create mode 0 selects the "未填" entry.
            cardStoreBox.SelectedValue = _isNew ? 0 : _member.CardStoreId;
            leftPanel2.Children.Add(cardStoreBox);
            // Started without awaiting. The loader later fills the same list and reselects the
            // same id; its errors are swallowed inside.
            _ = LoadCardStores(cardStoreBox, cardStoreItems, _isNew ? 0 : _member.CardStoreId);

            var cardIssuerBox = AddTextControl(leftPanel2, "发卡人", _member?.CardIssuer);
            // CardSenderId is edited as plain text and sent back under the cardSender key.
            var cardSenderBox = AddTextControl(leftPanel2, "发卡员工", _member?.CardSenderId);

            leftPanel2.Children.Add(MakeLabel("服务员工"));
            // WorkerOption.Value is the worker's name string, which is what gets saved as
            // serviceWorker.
            var serviceWorkerBox = new ComboBox { Height = 32, Margin = new Thickness(0, 0, 0, 12), DisplayMemberPath = "Name", SelectedValuePath = "Value" };
            serviceWorkerBox.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "InputBg");
            serviceWorkerBox.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "InputFg");
            serviceWorkerBox.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "InputBorder");
            // The empty-value entry means "not filled". The member's stored worker is added so it
            // shows before the account list arrives.
            var serviceWorkerItems = new List<WorkerOption> { new WorkerOption { Name = "（未填）", Value = "" } };
            if (!_isNew && !string.IsNullOrEmpty(_member.ServiceWorker))
                serviceWorkerItems.Add(new WorkerOption { Name = _member.ServiceWorker, Value = _member.ServiceWorker });
            serviceWorkerBox.ItemsSource = serviceWorkerItems;
            serviceWorkerBox.SelectedValue = _isNew ? "" : (_member.ServiceWorker ?? "");
            leftPanel2.Children.Add(serviceWorkerBox);
            // Fire-and-forget loader. It keeps the stored name selectable even when no account has
            // that name.
            _ = LoadServiceWorkers(serviceWorkerBox, serviceWorkerItems, _isNew ? "" : (_member.ServiceWorker ?? ""));

            var weddingBox = AddTextControl(leftPanel2, "结婚纪念日", _member?.WeddingDay);
            // The label shows the referrer's name when it is known, but the box itself holds the
            // referrer id.
            var referrerLabel = string.IsNullOrWhiteSpace(_member?.ReferrerName) ? "推荐人（会员ID）" : "推荐人（" + _member.ReferrerName + "）";
            var referrerBox = AddTextControl(leftPanel2, referrerLabel, _member?.ReferrerId);
            referrerBox.ToolTip = "推荐人会员 id：小程序里会员分享邀请别人注册时自动写入；也可手工填会员 id";
            var lecturerBox = AddTextControl(leftPanel2, "讲师", _member?.Lecturer);
            leftPanel2.Children.Add(MakeLabel("公众号openid"));
            var mpOpenidBox = MakeTextBox(_isNew ? "" : _member.MpOpenid); mpOpenidBox.Margin = new Thickness(0, 0, 0, 12);
            leftPanel2.Children.Add(mpOpenidBox);

            leftPanel2.Children.Add(MakeLabel("小程序openid"));
            var miniOpenidBox = MakeTextBox(_isNew ? "" : _member.MiniOpenid);
            miniOpenidBox.Margin = new Thickness(0, 0, 0, 12);
            leftPanel2.Children.Add(miniOpenidBox);
            // The status reflects the openid at build time; the TextChanged handler below keeps it
            // current.
            var bindingStatus = MakeLabel(string.IsNullOrWhiteSpace(miniOpenidBox.Text) ? "微信未绑定" : "微信已绑定");
            leftPanel2.Children.Add(bindingStatus);
            var clearBinding = new Button { Content = "解除小程序绑定（保存后生效）", Style = (Style)FindResource("SecondaryButton"), Margin = new Thickness(0, 0, 0, 12) };
            // Unbinding is only possible while the box has a value.
            clearBinding.IsEnabled = !string.IsNullOrWhiteSpace(miniOpenidBox.Text);
            // Runs for typed edits as well as for the clear button, so the button state and the
            // status text always match the box.
            miniOpenidBox.TextChanged += (s, e) =>
            {
                clearBinding.IsEnabled = !string.IsNullOrWhiteSpace(miniOpenidBox.Text);
                // When the box becomes empty, the status text reminds the user that saving is
                // required.
                bindingStatus.Text = clearBinding.IsEnabled ? "微信已绑定" : "微信未绑定（修改后需保存）";
            };
            clearBinding.Click += (s, e) =>
            {
                // Confirming only empties the box. Nothing reaches the server until Save, and
                // Cancel discards the change.
                if (System.Windows.MessageBox.Show("确认清除该会员的小程序绑定？保存会员后生效，取消编辑不生效。", "确认解绑",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    miniOpenidBox.Text = "";
            };
            leftPanel2.Children.Add(clearBinding);

            Grid.SetColumn(leftPanel2, 0);
            columns2.Children.Add(leftPanel2);

            var rightPanel2 = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            var emergencyContactBox = AddTextControl(rightPanel2, "紧急联系人", _member?.EmergencyContact);
            var emergencyPhoneBox = AddTextControl(rightPanel2, "紧急联系电话", _member?.EmergencyPhone);
            var emergencyRelationBox = AddTextControl(rightPanel2, "与本人关系", _member?.EmergencyRelation);
            var partnerNameBox = AddTextControl(rightPanel2, "配偶姓名", _member?.PartnerName);
            var partnerPhoneBox = AddTextControl(rightPanel2, "配偶电话", _member?.PartnerPhone);
            var addressBox = AddTextControl(rightPanel2, "地址", _member?.Address);
            var houseNumberBox = AddTextControl(rightPanel2, "门牌号", _member?.HouseNumber);
            rightPanel2.Children.Add(MakeLabel("卡创建日期"));
            var cardCreatedAtBox = MakeTextBox(_isNew ? "" : _member.CardCreatedAt);
            cardCreatedAtBox.Margin = new Thickness(0, 0, 0, 12);
            rightPanel2.Children.Add(cardCreatedAtBox);
            rightPanel2.Children.Add(MakeLabel("卡最后使用日期"));
            var cardLastUsedAtBox = MakeTextBox(_isNew ? "" : _member.CardLastUsedAt);
            cardLastUsedAtBox.Margin = new Thickness(0, 0, 0, 12);
            rightPanel2.Children.Add(cardLastUsedAtBox);

            Grid.SetColumn(rightPanel2, 1);
            columns2.Children.Add(rightPanel2);

            mainPanel.Children.Add(columns2);

            // === 积分 & 累计消费（编辑时只读显示）===
            if (!_isNew)
            {
                // The points and spend panel appears only in edit mode. It is display-only and not
                // part of readForm.
                var statsBorder = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 16) };
                statsBorder.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "InfoBg");
                var statsSp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

                // F0 shows points with no decimals and F2 shows spend with two, for example 1234.4
                // → "1234" and 88.5 → "88.50".
                statsSp.Children.Add(new TextBlock { Text = $"当前积分：{_member.Points:F0}", FontSize = 13, Foreground = Brushes.MediumPurple, Margin = new Thickness(0, 0, 24, 0) });
                statsSp.Children.Add(new TextBlock { Text = $"累计消费：￥{_member.TotalSpent:F2}", FontSize = 13, Foreground = Brushes.MediumPurple });

                statsBorder.Child = statsSp;
                mainPanel.Children.Add(statsBorder);
            }

            // === 开卡预充值（仅新增时显示；可选）===
            TextBox prepaidBox = null;
            // The opening top-up box exists only in create mode. prepaidBox stays null otherwise,
            // and save checks for that.
            if (_isNew)
            {
                var prepaidBorder = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 16) };
                prepaidBorder.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "InfoBg");
                var prepaidSp = new StackPanel();
                prepaidSp.Children.Add(new TextBlock { Text = "开卡预充值（元）", FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
                prepaidSp.Children.Add(new TextBlock { Text = "可选：填 0 表示不充值；大于 0 时保存会员后自动生成充值单并立即到账。", FontSize = 12, Opacity = 0.75, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap });
                // Defaults to "0", which the save handler treats as "no top-up".
                prepaidBox = MakeTextBox("0");
                prepaidBox.Margin = new Thickness(0);
                prepaidSp.Children.Add(prepaidBox);
                prepaidBorder.Child = prepaidSp;
                mainPanel.Children.Add(prepaidBorder);
            }

            // 按钮区
            var btnPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(pad, 8, pad, 16)
            };
            var btnSave = new Button { Content = "保存", Style = (Style)FindResource("PrimaryButton"), Padding = new Thickness(24, 10, 24, 10), Margin = new Thickness(0, 0, 10, 0) };
            var btnCancel = new Button { Content = "取消", Style = (Style)FindResource("SecondaryButton"), Padding = new Thickness(24, 10, 24, 10) };
            btnPanel.Children.Add(btnSave);
            btnPanel.Children.Add(btnCancel);

            // The button bar is docked to the bottom and added first, so the ScrollViewer, as the
            // last child, fills the remaining space and the buttons stay visible while the form
            // scrolls.
            var wrapper = new DockPanel();
            DockPanel.SetDock(btnPanel, Dock.Bottom);
            wrapper.Children.Add(btnPanel);
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0)
            };
            scroll.Content = mainPanel;
            wrapper.Children.Add(scroll);

            // The whole form becomes the only child of RootGrid, which is also what the rebuild
            // guard in BuildUi checks.
            RootGrid.Children.Add(wrapper);

            // 记录初始表单快照，保存时只发送实际修改过的字段
            Func<JObject> readForm = () =>
            {
                // Reads every editable input, trims every text field, and names each JSON property
                // after its local variable, for example phone → "phone". Both the snapshot and
                // each save use it, so they compare like with like.
                string name = nameBox.Text.Trim();
                string idCard = idCardBox.Text.Trim();
                string idName = idNameBox.Text.Trim();
                string phone = phoneBox.Text.Trim();
                string cardNo = cardNoBox.Text.Trim();
                // No selected category becomes 0, which the save check rejects.
                int categoryId = categoryBox.SelectedValue is int ? (int)categoryBox.SelectedValue : 0;
                string gender = genderBox.SelectedItem as string ?? "";
                string cardFaceNo = cardFaceNoBox.Text.Trim();
                string mpOpenid = mpOpenidBox.Text.Trim();
                string miniOpenid = miniOpenidBox.Text.Trim();
                string unid = unidBox.Text.Trim();
                string cardExpireDate = cardExpireDateBox.Text.Trim();
                string cardCreatedAt = cardCreatedAtBox.Text.Trim();
                string cardLastUsedAt = cardLastUsedAtBox.Text.Trim();
                string customField = customFieldBox.Text.Trim();
                string pinyin = pinyinBox.Text.Trim();
                string birthday = birthdayBox.Text.Trim();
                string remark = remarkBox.Text.Trim();
                // Falls back to the member's stored store id, or 0 in create mode, whenever
                // SelectedValue is not an int, for example while a loader swaps ItemsSource.
                int cardStoreId = cardStoreBox.SelectedValue is int ? (int)cardStoreBox.SelectedValue : _member?.CardStoreId ?? 0;
                string cardIssuer = cardIssuerBox.Text.Trim();
                string cardSender = cardSenderBox.Text.Trim();
                // Uses the same fallback idea: a null SelectedValue yields the member's stored
                // worker, or "" when there is none.
                string serviceWorker = serviceWorkerBox.SelectedValue as string ?? _member?.ServiceWorker ?? "";
                string weddingDay = weddingBox.Text.Trim();
                string referrerId = referrerBox.Text.Trim();
                string lecturer = lecturerBox.Text.Trim();
                string emergencyContact = emergencyContactBox.Text.Trim();
                string emergencyPhone = emergencyPhoneBox.Text.Trim();
                string emergencyRelation = emergencyRelationBox.Text.Trim();
                string partnerName = partnerNameBox.Text.Trim();
                string partnerPhone = partnerPhoneBox.Text.Trim();
                string address = addressBox.Text.Trim();
                string houseNumber = houseNumberBox.Text.Trim();

                return JObject.FromObject(new
                {
                    name, idCard, idName, phone, cardNo,
                    categoryId, gender, cardFaceNo, mpOpenid, miniOpenid, unid,
                    cardExpireDate, cardCreatedAt, cardLastUsedAt, customField,
                    pinyin, birthday, remark, cardStoreId, cardIssuer, cardSender, serviceWorker,
                    weddingDay, referrerId, lecturer,
                    emergencyContact, emergencyPhone, emergencyRelation,
                    partnerName, partnerPhone, address, houseNumber
                });
            };

            // The snapshot is taken right after building and before the async loaders finish. The
            // loaders reselect the values chosen here.
            var initialForm = readForm();

            // Cancel is ignored while a save is in flight, so the caller is never told "cancelled"
            // during a pending request.
            btnCancel.Click += (s, ev) => { if (!_saving) OnEditDone?.Invoke(false); };
            btnSave.Click += async (s, ev) =>
            {
                if (_saving) return;
                // Matches both no selection (null) and 0. Saving is refused before any request is
                // sent.
                if (categoryBox.SelectedValue as int? is null or 0)
                {
                    MessageBox.Show("请选择会员类别", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                try
                {
                    var form = readForm();
                    if (!_isNew)
                    {
                        // Iterates over a copy because removing from form while enumerating
                        // Properties() would fail. For example, if only the phone changed, the PUT
                        // body becomes {"phone": "..."}; if nothing changed, it is an empty
                        // object.
                        foreach (var prop in new List<JProperty>(form.Properties()))
                            if (JToken.DeepEquals(prop.Value, initialForm[prop.Name]))
                                prop.Remove();
                        // Asks for confirmation only when the openid was changed to empty and the
                        // member had one. Answering No returns before _saving is set, so the form
                        // stays editable.
                        if (form.ContainsKey("miniOpenid")
                            && string.IsNullOrEmpty((string)form["miniOpenid"])
                            && !string.IsNullOrEmpty(_member.MiniOpenid)
                            && MessageBox.Show("保存后将解除小程序绑定，确认继续？", "确认解绑",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                            return;
                        // Whenever miniOpenid is being sent, the openid the form was loaded with
                        // is sent alongside it as expectedMiniOpenid.
                        if (form.ContainsKey("miniOpenid"))
                            form["expectedMiniOpenid"] = _member.MiniOpenid ?? "";
                    }
                    // Set, and the UI disabled, before the first await, so double clicks and
                    // Escape cannot start a second save or close the form mid-request.
                    _saving = true;
                    btnSave.IsEnabled = btnCancel.IsEnabled = mainPanel.IsEnabled = false;

                    if (_isNew)
                    {
                        // Create mode POSTs the full form; diffing applies only to edits.
                        var json = await ApiHelper.PostAsync("/api/members", form);
                        EnsureSaveSucceeded(json);

                        double prepaidPoints = 0;
                        // A parse failure leaves prepaidPoints at 0, so input like "abc", "0" or a
                        // negative amount skips the top-up. Parsing uses the current culture.
                        if (prepaidBox != null) double.TryParse(prepaidBox.Text?.Trim(), out prepaidPoints);
                        if (prepaidPoints > 0)
                        {
                            try
                            {
                                int newMemberId = 0;
                                // Any failure to read the new member's id is swallowed and leaves
                                // 0. The whole top-up step is then skipped without a message.
                                try { newMemberId = JObject.Parse(json)["id"]?.Value<int>() ?? 0; } catch { }
                                if (newMemberId > 0)
                                {
                                    // Creates a balance adjustment for the new member, attributed
                                    // to the current session's user and store, with showRightAway
                                    // set to true.
                                    var createRes = await ApiHelper.PostAsync("/api/balance-adjustments", new
                                    {
                                        memberId = newMemberId,
                                        changeAmount = prepaidPoints,
                                        reason = "开卡预充值",
                                        createdBy = CurrentSession.UserId,
                                        createdByName = CurrentSession.DisplayName,
                                        storeId = CurrentSession.StoreId,
                                        storeName = CurrentSession.StoreName,
                                        applicantId = 0,
                                        applicantName = "",
                                        showRightAway = true
                                    });
                                    int prepaidMemberId = 0;
                                    // An unsuccessful response throws into the inner catch below,
                                    // so the member stays saved and only the top-up is reported as
                                    // failed.
                                    EnsureSaveSucceeded(createRes);
                                    // The adjustment's own id is taken from the response; it is
                                    // needed for the audit call.
                                    prepaidMemberId = JObject.Parse(createRes)?["id"]?.Value<int>() ?? 0;
                                    if (prepaidMemberId > 0)
                                    {
                                        // Auditing the adjustment right after creating it is the
                                        // step the hint text describes as the top-up being
                                        // credited immediately.
                                        var auditRes = await ApiHelper.PostAsync($"/api/balance-adjustments/{prepaidMemberId}/audit", new
                                        {
                                            auditorId = CurrentSession.UserId,
                                            auditorName = CurrentSession.DisplayName
                                        });
                                        EnsureSaveSucceeded(auditRes);
                                    }
                                    else
                                    {
                                        // A successful response without a usable id is treated as
                                        // a failure of the top-up step.
                                        throw new InvalidOperationException("充值单未返回有效 id");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The member already exists, so a failure here only warns. Control
                                // still reaches OnEditDone(true) and the editor closes.
                                System.Windows.MessageBox.Show("会员已保存，但开卡预充值失败：" + ex.Message + "\n请到「会员 → 充值/调整单」手动处理。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }
                    else
                    {
                        // Edit mode PUTs only the changed fields to the member's id.
                        var json = await ApiHelper.PutAsync("/api/members/" + _member.Id, form);
                        EnsureSaveSucceeded(json);
                    }
                    // Reached only after the member itself was saved, whether or not the optional
                    // top-up succeeded.
                    OnEditDone?.Invoke(true);
                }
                catch (Exception ex)
                {
                    // On failure the form stays open with its input intact, so the user can retry.
                    MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Always re-enables the form, even after OnEditDone(true) has already run.
                    _saving = false;
                    btnSave.IsEnabled = btnCancel.IsEnabled = mainPanel.IsEnabled = true;
                }
            };
        }

        /// <summary>
        /// Throws unless the response JSON has success exactly true. For example,
        /// {"success":false,"error":"x"} throws "x"; with neither error nor message the fallback
        /// text is used. Non-JSON input makes JObject.Parse throw, which also lands in the caller's
        /// catch.
        /// </summary>
        private static void EnsureSaveSucceeded(string json)
        {
            var response = JObject.Parse(json);
            if (response.Value<bool?>("success") != true)
            {
                throw new InvalidOperationException(response.Value<string>("error") ?? response.Value<string>("message") ?? "保存失败");
            }
        }

        // ================================================================
        // 资源-aware 辅助方法
        // ================================================================

        private static TextBlock SectionTitle(string text)
        {
            // SetResourceReference makes the colour follow the TextPrimary resource, so it updates
            // when the theme changes.
            var label = new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 12) };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            return label;
        }

        /// <summary>
        /// Required labels are built from two Runs because a plain Text value cannot style the red
        /// asterisk separately from the label.
        /// </summary>
        private static TextBlock MakeLabel(string text, bool required = false)
        {
            var label = new TextBlock { FontSize = 12, Margin = new Thickness(0, 0, 0, 4) };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            if (required)
            {
                label.Inlines.Add(new Run("* ") { Foreground = Brushes.Red, FontWeight = FontWeights.Bold });
                label.Inlines.Add(new Run(text));
            }
            else
            {
                label.Text = text;
            }
            return label;
        }

        /// <summary>
        /// Fetches the store list, updates names for ids already in items (which replaces the
        /// edit-mode placeholder text), appends new ids, then rebinds and reselects selectedId. Any
        /// error leaves the seed list as it was.
        /// </summary>
        private static async System.Threading.Tasks.Task LoadCardStores(ComboBox box, List<IdName> items, int selectedId)
        {
            try
            {
                var responseJson = await ApiHelper.GetAsync("/api/stores");
                // Each element of the array returned here is read as a JObject with id and name.
                var arr = StorePermissionHelper.ParseAndFilter(responseJson, "all");
                foreach (JObject t in arr)
                {
                    var id = t.Value<int>("id");
                    var existing = items.Find(i => i.Id == id);
                    if (existing != null) existing.Name = t.Value<string>("name") ?? "";
                    else items.Add(new IdName { Id = id, Name = t.Value<string>("name") ?? "" });
                }
                // items is the same List instance and sends no change notification, so clearing
                // ItemsSource and setting it again forces the ComboBox to re-read it.
                box.ItemsSource = null;
                box.ItemsSource = items;
                // Rebinding clears the selection, so the original id is restored explicitly.
                box.SelectedValue = selectedId;
            }
            catch { }
        }

        /// <summary>
        /// Fetches the accounts list and merges one entry per distinct non-blank name into items,
        /// then rebinds and reselects selectedName. Any error leaves the seed list.
        /// </summary>
        private static async System.Threading.Tasks.Task LoadServiceWorkers(ComboBox box, List<WorkerOption> items, string selectedName)
        {
            try
            {
                var responseJson = await ApiHelper.GetAsync("/api/accounts");
                var json = JObject.Parse(responseJson);
                if (json["data"] is JArray arr)
                {
                    foreach (JObject t in arr)
                    {
                        // Prefers displayName and falls back to username when the display name is
                        // blank.
                        var name = t.Value<string>("displayName") ?? "";
                        if (string.IsNullOrWhiteSpace(name)) name = t.Value<string>("username") ?? "";
                        if (!string.IsNullOrWhiteSpace(name) && !items.Exists(i => i.Value == name))
                            items.Add(new WorkerOption { Name = name, Value = name });
                    }
                }
                // Inserted at index 1, right after the "（未填）" entry, so a stored worker name with
                // no matching account is still shown and selected.
                if (!string.IsNullOrEmpty(selectedName) && !items.Exists(i => i.Value == selectedName))
                    items.Insert(1, new WorkerOption { Name = selectedName, Value = selectedName });
                // Same rebind as for stores: the List does not notify the ComboBox, so ItemsSource
                // is reset to force a refresh.
                box.ItemsSource = null;
                box.ItemsSource = items;
                box.SelectedValue = selectedName;
            }
            catch { }
        }

        private static TextBox MakeTextBox(string value = "")
        {
            var tb = new TextBox
            {
                FontSize = 13,
                Padding = new Thickness(8, 6, 8, 6),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 12),
                Text = value
            };
            // The brushes are resource references rather than fixed values, so the inputs recolour
            // when the theme resources change.
            tb.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "InputBg");
            tb.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "InputFg");
            tb.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "InputBorder");
            return tb;
        }

        /// <summary>
        /// Applies the shared input styling to a ComboBox. selectedValue is applied only when it is
        /// non-null, so create mode starts with no selection.
        /// </summary>
        private static ComboBox MakeComboBox(System.Collections.IEnumerable itemsSource, string displayMember, string selectedValuePath, object selectedValue = null)
        {
            var cb = new ComboBox
            {
                FontSize = 13,
                Padding = new Thickness(8, 6, 8, 6),
                BorderThickness = new Thickness(1),
                DisplayMemberPath = displayMember,
                SelectedValuePath = selectedValuePath,
                ItemsSource = itemsSource
            };
            cb.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "InputBg");
            cb.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "InputFg");
            cb.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "InputBorder");
            if (selectedValue != null) cb.SelectedValue = selectedValue;
            return cb;
        }

        /// <summary>向面板添加标签 + 文本框，返回文本框控件</summary>
        private TextBox AddTextControl(StackPanel panel, string label, string value)
        {
            // The label goes in first, so it sits above its box in the vertical StackPanel.
            panel.Children.Add(MakeLabel(label));
            // In create mode the passed value is ignored and the box starts empty.
            var tb = MakeTextBox(_isNew ? "" : (value ?? ""));
            tb.Margin = new Thickness(0, 0, 0, 12);
            panel.Children.Add(tb);
            return tb;
        }
    }
}
