/*
 * Builds the WinUI content dialogs for payments: a yes/no confirmation, a payment editor that
 * yields a PaymentDraft, a read-only payment card that yields a PaymentCardAction, and an
 * allocation dialog that yields an AllocationWork. The private Editor and AllocationEditor classes
 * own the input controls and turn them into results. The two editing dialogs call these builders
 * from their Closing handlers. A thrown exception's message is shown in the form, and the close is
 * cancelled, so the user can correct the input in place. Every dialog is shown through
 * AppDialogs.ShowAsync, and results are captured in local variables that the handlers close over.
 * Shared static helpers lay out labels, captions and the scrolling form.
 */
using EvvaTro.App.Services;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Finance;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace EvvaTro.App.Pages;

/// <summary>
/// Describes one change picked in the allocation dialog. When Release is true, the allocation on
/// ChargeGuid is removed and Sum stays 0. When Release is false, Sum is the amount parsed by
/// FinanceMoney.TryParseKopecks to allocate to ChargeGuid.
/// </summary>
internal sealed record AllocationWork(bool Release, string ChargeGuid, long Sum = 0);

/// <summary>
/// Диалоги работы с платежами.
/// </summary>
internal static class PaymentDialogs
{
    /// <summary>
    /// Returns true only when the confirm (primary) button closed the dialog; closing any other way
    /// gives false. Cancel is the default button, so pressing Enter dismisses rather than confirms.
    /// </summary>
    public static async Task<bool> ConfirmAsync(XamlRoot xamlRoot, string title, string message, string confirm)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = confirm,
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = xamlRoot
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Returns the built draft, or null when the user cancels. It also returns null for a payment
    /// that is not editable, because that dialog has no primary button.
    /// </summary>
    public static async Task<PaymentDraft?> ShowEditorAsync(XamlRoot xamlRoot, Payment? existing,
        IReadOnlyList<Person> people, IReadOnlyList<Charge> charges, IReadOnlyList<string> ourFirms,
        string? actorGuid, string? presetPayerGuid = null)
    {
        var editor = new Editor(existing, people, charges, ourFirms, actorGuid, presetPayerGuid);
        PaymentDraft? result = null;
        // A non-editable existing payment opens read-only: no Save button, and the close button
        // reads "Закрыть" instead of "Отмена".
        var locked = existing is { IsEditable: false };
        var dialog = new ContentDialog
        {
            Title = existing is null ? "Новый платёж" :
                string.IsNullOrWhiteSpace(existing.Number) ? "Платёж" : $"Платёж {existing.Number}",
            Content = editor.Root,
            CloseButtonText = locked ? "Закрыть" : "Отмена",
            DefaultButton = locked ? ContentDialogButton.Close : ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };
        if (!locked) dialog.PrimaryButtonText = "Сохранить";
        dialog.Closing += (_, args) =>
        {
            // Only the Save button triggers validation. Closing by Cancel or Escape skips Build
            // and leaves result null.
            if (args.Result != ContentDialogResult.Primary) return;
            try { result = editor.Build(); }
            catch (Exception exception)
            {
                editor.ShowError(exception.Message);
                // Keeping the dialog open preserves everything typed; the error text stays until
                // the next failed attempt overwrites it.
                args.Cancel = true;
            }
        };
        // Because a failed Build cancels the close, a Primary result here means Build succeeded
        // and result holds the draft.
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? result : null;
    }

    /// <summary>
    /// Shows the payment summary and its existing allocations. The buttons offered depend on the
    /// payment's editability and status, and the method maps the button pressed to the action the
    /// caller should perform next.
    /// </summary>
    public static async Task<PaymentCardAction> ShowCardAsync(XamlRoot xamlRoot, Payment payment,
        IReadOnlyList<Allocation> allocations, IReadOnlyList<Charge> charges)
    {
        // Set only by the inline "Отменить платёж" button. That button closes the dialog with
        // Hide, so the result ShowAsync returns is not a button choice, and this variable must be
        // checked first.
        var pending = PaymentCardAction.Close;
        var lines = new List<UIElement>
        {
            Line("Статус", payment.StatusLabel),
            Line("Сумма", payment.SumLabel),
            Line("Разнесено", $"{payment.AllocatedLabel} · свободно {payment.UnallocatedLabel}"),
            Line("Плательщик", payment.PayerName),
            Line("Получатель", payment.Payee()?.DisplayName ?? "—"),
            Line("Дата", payment.DateLabel),
            Line("Способ", payment.MethodLabel),
            Line("Назначение", string.IsNullOrWhiteSpace(payment.Details) ? "—" : payment.Details)
        };
        if (allocations.Count == 0) lines.Add(Caption("Разнесений нет."));
        else
        {
            lines.Add(Caption("Уже разнесено"));
            foreach (var allocation in allocations)
            {
                // Picks the label from the allocation's own title, then from the matching charge's
                // title by GUID, then the generic word "Начисление".
                var name = allocation.ChargeTitle ??
                           charges.FirstOrDefault(item => AgreementRules.SameGuid(item.Guid, allocation.ChargeGuid))?.Title ?? "Начисление";
                lines.Add(new TextBlock { Text = $"{name} · {allocation.SumLabel}", TextWrapping = TextWrapping.Wrap });
            }
        }

        var dialog = new ContentDialog
        {
            Title = payment.Title,
            CloseButtonText = "Закрыть",
            XamlRoot = xamlRoot
        };
        // For an editable payment, Edit is the primary button. The secondary button is "Разнести"
        // only for a posted payment with a free amount above zero, or "Провести" for a draft;
        // other statuses get no secondary button. A non-editable payment gets only an explanatory
        // caption.
        if (payment.IsEditable)
        {
            dialog.PrimaryButtonText = "Изменить";
            if (string.Equals(payment.Status, "posted", StringComparison.OrdinalIgnoreCase) && payment.Unallocated > 0)
                dialog.SecondaryButtonText = "Разнести";
            else if (string.Equals(payment.Status, "draft", StringComparison.OrdinalIgnoreCase))
                dialog.SecondaryButtonText = "Провести";
            var cancel = new Button { Content = "Отменить платёж" };
            cancel.Click += (_, _) => { pending = PaymentCardAction.Cancel; dialog.Hide(); };
            lines.Add(cancel);
        }
        else lines.Add(Caption("Платёж отменён: разнесения сняты, провести снова нельзя."));
        dialog.Content = Form(520, lines.ToArray());

        var choice = await AppDialogs.ShowAsync(dialog);
        // An inline cancel overrides whatever result the dialog reports.
        if (pending != PaymentCardAction.Close) return pending;
        // The secondary action is told apart by the button's text, because the same secondary slot
        // means Allocate or Post depending on what was offered above.
        return choice switch
        {
            ContentDialogResult.Primary => PaymentCardAction.Edit,
            ContentDialogResult.Secondary when dialog.SecondaryButtonText == "Разнести" => PaymentCardAction.Allocate,
            ContentDialogResult.Secondary => PaymentCardAction.Post,
            _ => PaymentCardAction.Close
        };
    }

    /// <summary>
    /// Returns an allocation to add, a release of an existing allocation, or null if the dialog was
    /// closed without either.
    /// </summary>
    public static async Task<AllocationWork?> ShowAllocationAsync(XamlRoot xamlRoot, Payment payment,
        IReadOnlyList<Charge> charges, IReadOnlyList<Allocation> allocations)
    {
        var editor = new AllocationEditor(payment, charges, allocations);
        AllocationWork? result = null;
        var dialog = new ContentDialog
        {
            Title = "Разнести платёж",
            Content = editor.Root,
            PrimaryButtonText = "Разнести",
            CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };
        // Снятие разнесения не ждёт закрытия диалога и не проходит через «Разнести».
        editor.ReleaseRequested += work => { result = work; dialog.Hide(); };
        dialog.Closing += (_, args) =>
        {
            // A non-null result means a release button has already chosen the outcome, so Build is
            // skipped and the release is not overwritten.
            if (args.Result != ContentDialogResult.Primary || result is not null) return;
            try { result = editor.BuildAllocate(); }
            catch (Exception exception)
            {
                editor.ShowError(exception.Message);
                args.Cancel = true;
            }
        };
        // The dialog's own result is ignored; whatever the handlers stored decides the return
        // value.
        await AppDialogs.ShowAsync(dialog);
        return result;
    }

    /// <summary>
    /// Form for creating or editing one payment. Its fields feed Build, and payer/payee selections
    /// drive the direction caption through CurrentDirection.
    /// </summary>
    private sealed class Editor
    {
        private readonly Payment? _existing;
        private readonly IReadOnlyList<string> _ourFirms;
        private readonly string? _actorGuid;
        private readonly TextBox _number;
        private readonly CalendarDatePicker _date;
        private readonly TextBox _sum;
        private readonly TextBox _details;
        private readonly TextBox _description;
        private readonly TextBlock _direction;
        private readonly TextBlock _error;
        private readonly DialogSuggest _payer;
        private readonly DialogSuggest _payee;
        private readonly DialogSuggest _credited;
        /// <summary>
        /// Payment method code, defaulting to "account". It is overwritten by the existing
        /// payment's method and then by whichever radio button the user checks.
        /// </summary>
        private string _method;

        public UIElement Root { get; }

        public Editor(Payment? existing, IReadOnlyList<Person> people, IReadOnlyList<Charge> charges,
            IReadOnlyList<string> ourFirms, string? actorGuid, string? presetPayerGuid)
        {
            _existing = existing;
            _ourFirms = ourFirms;
            _actorGuid = actorGuid;
            _method = "account";
            var choices = people.Select(item => (item.Guid, item.DisplayName)).ToList();
            // Default payee for a payment that has none. The existing payee is used first.
            // Otherwise the actor is used if they appear among people, else the first of ourFirms,
            // which is null when that list is empty.
            string base0;
            {
                var me = existing?.Payee()?.Guid;
                if (me is null)
                {
                    me = actorGuid is not null && people.Any(item => AgreementRules.SameGuid(item.Guid, actorGuid)) ? actorGuid : null;
                    base0 = me ?? ourFirms.FirstOrDefault()!;
                }
                else base0 = me;
            }
            // Payer, payee and credited-party pickers are enabled for a new payment or an editable
            // existing one, and disabled otherwise.
            _payer = new DialogSuggest("Плательщик", choices, existing?.CustomerGuid ?? presetPayerGuid,
                "кто отдал деньги", emptyName: "Не указан", enabled: existing?.IsEditable ?? true);
            _payee = new DialogSuggest("Получатель денег", choices, existing?.Payee()?.Guid ?? base0,
                "кто взял деньги", emptyName: "Не указан", enabled: existing?.IsEditable ?? true);
            // Credited party defaults to the existing credited party, then the existing customer,
            // then the preset payer.
            _credited = new DialogSuggest("Чьё обязательство погашается", choices, existing?.CreditedPartyGuid ?? existing?.CustomerGuid ?? presetPayerGuid,
                "если платил не должник", emptyName: "Тот же плательщик", enabled: existing?.IsEditable ?? true);
            // Only payer and payee affect the inferred direction, so only they refresh the
            // caption.
            _payer.Changed += RefreshDirection;
            _payee.Changed += RefreshDirection;

            _number = Field("Номер, как в платёжке");
            _date = new CalendarDatePicker { Header = "Дата", PlaceholderText = "не указана", MinWidth = 220, MaxHeight = 72 };
            _sum = Field("Сумма", "0,00");
            _details = Field("Назначение платежа");
            _description = Field("Примечание");
            _direction = new TextBlock { TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"] };
            _error = new TextBlock { Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCriticalBrush"], TextWrapping = TextWrapping.Wrap };

            if (existing is not null)
            {
                _number.Text = existing.Number;
                // An existing payment's date is shown as midnight UTC of that day; a missing date
                // leaves the picker empty.
                _date.Date = ToOffset(existing.Date);
                _sum.Text = FinanceMoney.FormatField(existing.Sum);
                _details.Text = existing.Details ?? "";
                _description.Text = existing.Description ?? "";
                _method = existing.Method ?? "account";
            }
            else
            {
                _date.Date = new DateTimeOffset(DateTime.Today);
            }
            var locked = existing is { IsEditable: false };
            // A locked payment disables every text field and the date picker, matching the
            // disabled pickers and radio buttons.
            _number.IsEnabled = _date.IsEnabled = _sum.IsEnabled = _details.IsEnabled = _description.IsEnabled = !locked;

            var method = new StackPanel { Spacing = 4 };
            method.Children.Add(new TextBlock { Text = "Способ" });
            foreach (var code in PaymentMethodCodes.All)
            {
                var radio = new RadioButton
                {
                    Content = PaymentMethodCodes.Label(code),
                    GroupName = "PaymentMethod",
                    Tag = code,
                    IsChecked = string.Equals(_method, code, StringComparison.OrdinalIgnoreCase),
                    IsEnabled = !locked,
                    MaxHeight = 36
                };
                radio.Checked += (_, _) => _method = code;
                method.Children.Add(radio);
            }

            // Swapping is blocked once an existing payment has its sides locked. Example: payer A
            // and payee B become payer B and payee A. The credited party is then reset to B, the
            // new payer.
            var swap = new Button { Content = "Поменять местами", IsEnabled = existing is null || !existing.SidesLocked };
            swap.Click += (_, _) =>
            {
                var oldPayer = _payer.SelectedGuid;
                _payer.ReplaceItems(choices, _payee.SelectedGuid);
                _payee.ReplaceItems(choices, oldPayer);
                _credited.ReplaceItems(choices, _payer.SelectedGuid);
                RefreshDirection();
            };

            var chargeHint = new StackPanel { Spacing = 4 };
            // Lists up to 8 unpaid charges of the payer selected when the editor opens, or of any
            // payer if none is selected. Charges are sorted by due date, with undated ones last.
            // The list is built once and shown for reference only.
            var candidates = charges.Where(item => item.State != "paid" &&
                (string.IsNullOrWhiteSpace(_payer.SelectedGuid) || AgreementRules.SameGuid(item.PayerGuid, _payer.SelectedGuid)))
                .OrderBy(item => item.DueDate ?? DateOnly.MaxValue).Take(8).ToList();
            if (candidates.Count > 0)
            {
                chargeHint.Children.Add(Caption("Открытые начисления"));
                foreach (var item in candidates)
                    chargeHint.Children.Add(new TextBlock
                    {
                        Text = $"{item.Title} · осталось {FinanceMoney.Format(item.Remaining)}",
                        TextWrapping = TextWrapping.Wrap
                    });
            }
            RefreshDirection();
            Root = Form(520, _number, _date, _sum, method, _payer.Box, swap, _payee.Box, _credited.Box, _direction, _details, _description, chargeHint, _error);
        }

        /// <summary>
        /// Shows "in" as money received and "out" as money paid; any other result shows guidance
        /// that one side must be our firm. For an editable payment whose sides are locked, a lock
        /// notice replaces that text.
        /// </summary>
        private void RefreshDirection()
        {
            var direction = CurrentDirection();
            _direction.Text = direction switch
            {
                "in" => "Деньги пришли",
                "out" => "Деньги ушли",
                _ => "Плательщик — кто отдал деньги, получатель — кто их взял. Одна сторона должна быть вашей фирмой."
            };
            if (_existing is { SidesLocked: true, IsEditable: true })
                _direction.Text = "Стороны нельзя менять местами: платёж уже разнесён.";
        }

        private string? CurrentDirection()
        {
            // Our-firm GUIDs come from the actor, the configured firms and the existing payment.
            // The direction is then inferred from the two selected parties against that set.
            var ours = PaymentRules.OurFirmGuids(_actorGuid, _ourFirms, _existing);
            return PaymentRules.InferDirection(_payer.SelectedGuid, _payee.SelectedGuid, ours);
        }

        public void ShowError(string message) => _error.Text = message;

        /// <summary>
        /// Checks run in order: the payment must be editable, the sum must parse, and then
        /// PaymentRules.SaveProblem must find nothing. Any failure throws, which the dialog's
        /// Closing handler turns into an on-form error.
        /// </summary>
        public PaymentDraft Build()
        {
            if (_existing is { IsEditable: false })
                throw new FinanceWriteException("Платёж отменён: разнесения сняты, провести снова нельзя.");
            if (!FinanceMoney.TryParseKopecks(_sum.Text, out var sum, out var moneyProblem))
                throw new FinanceWriteException(moneyProblem ?? "Неверная сумма.");
            var date = FromOffset(_date.Date);
            // The already-allocated sum of the existing payment, or 0 for a new one, is passed in
            // alongside the new sum. Blank party selections are passed as null.
            var problem = PaymentRules.SaveProblem(date, sum, _existing?.AllocatedSum ?? 0, CurrentDirection(), Empty(_payer.SelectedGuid), Empty(_payee.SelectedGuid));
            if (problem is not null) throw new FinanceWriteException(problem);
            return new PaymentDraft
            {
                Guid = _existing?.Guid,
                Number = _number.Text?.Trim() ?? "",
                Date = date,
                Sum = sum,
                Method = _method,
                PayerGuid = Empty(_payer.SelectedGuid),
                PayeeGuid = Empty(_payee.SelectedGuid),
                CreditedPartyGuid = Empty(_credited.SelectedGuid),
                Details = _details.Text,
                Description = _description.Text
            };
        }
    }

    /// <summary>Разнесение одного платежа по начислениям.</summary>
    private sealed class AllocationEditor
    {
        /// <summary>
        /// Unpaid active charges of the payment's debtor, in due-date order. They are the choices
        /// in the charge picker and the lookup for the hint.
        /// </summary>
        private readonly List<Charge> _candidates;
        private readonly DialogSuggest _charge;
        private readonly TextBox _sum;
        private readonly TextBlock _hint;
        private readonly TextBlock _error;

        public UIElement Root { get; }
        public event Action<AllocationWork>? ReleaseRequested;

        public AllocationEditor(Payment payment, IReadOnlyList<Charge> charges, IReadOnlyList<Allocation> allocations)
        {
            _sum = Field("Сумма", "0,00");
            _hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"] };
            _error = new TextBlock { Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCriticalBrush"], TextWrapping = TextWrapping.Wrap };

            // Only active charges of the party whose debt this payment settles (its credited party,
            // else its payer) that still have a remaining amount are offered. When the payment has
            // neither, charges of any payer are offered.
            var debtor = payment.CreditedPartyGuid ?? payment.CustomerGuid;
            _candidates = charges.Where(item => item.Status == "active" && item.State != "paid" &&
                    item.Remaining > 0 && (debtor is null || AgreementRules.SameGuid(item.PayerGuid, debtor)))
                .OrderBy(item => item.DueDate ?? DateOnly.MaxValue).ToList();
            // A single candidate is preselected, and the sum is prefilled with the smaller of the
            // payment's free amount and the charge's remainder. Example: 5000 free and 3000
            // remaining prefills 3000.
            _charge = new DialogSuggest("Начисление", _candidates.Select(item => (item.Guid, $"{item.Title} — {FinanceMoney.Format(item.Remaining)}")),
                _candidates.Count == 1 ? _candidates[0].Guid : null, "выберите долг");
            _charge.Changed += RefreshHint;
            if (_candidates.Count == 1) _sum.Text = FinanceMoney.FormatField(Math.Min(payment.Unallocated, _candidates[0].Remaining));

            var done = new StackPanel { Spacing = 6 };
            if (allocations.Count > 0)
            {
                done.Children.Add(Caption("Уже разнесено"));
                foreach (var allocation in allocations)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                    row.Children.Add(new TextBlock
                    {
                        Text = $"{allocation.ChargeTitle ?? "Начисление"} · {allocation.SumLabel}",
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    });
                    // A release button appears only for allocations that carry a charge GUID. It
                    // raises ReleaseRequested immediately with Sum left at 0, without going
                    // through BuildAllocate.
                    if (!string.IsNullOrWhiteSpace(allocation.ChargeGuid))
                    {
                        var chargeGuid = allocation.ChargeGuid;
                        var release = new Button { Content = "Снять" };
                        // The automation id embeds the charge GUID, so each release button can be
                        // found individually.
                        AutomationProperties.SetAutomationId(release, "PaymentsRelease_" + chargeGuid);
                        release.Click += (_, _) => ReleaseRequested?.Invoke(new AllocationWork(true, chargeGuid));
                        row.Children.Add(release);
                    }
                    done.Children.Add(row);
                }
            }
            RefreshHint();
            Root = Form(480, Caption($"Свободно {payment.UnallocatedLabel}"), _charge.Box, _sum, _hint, done, _error);
        }

        public void ShowError(string message) => _error.Text = message;

        /// <summary>
        /// Requires a selected charge and a parsed sum above zero. A zero or negative sum that
        /// parsed without a reported problem gets the fallback message.
        /// </summary>
        public AllocationWork BuildAllocate()
        {
            if (string.IsNullOrWhiteSpace(_charge.SelectedGuid)) throw new FinanceWriteException("Выберите начисление.");
            if (!FinanceMoney.TryParseKopecks(_sum.Text, out var sum, out var problem) || sum <= 0)
                throw new FinanceWriteException(problem ?? "Сумма должна быть больше нуля.");
            return new AllocationWork(false, _charge.SelectedGuid, sum);
        }

        /// <summary>
        /// With no matching candidate selected, explains that only this payment's payer's charges
        /// are listed; otherwise shows the chosen charge's remaining amount.
        /// </summary>
        private void RefreshHint()
        {
            var item = _candidates.FirstOrDefault(candidate => AgreementRules.SameGuid(candidate.Guid, _charge.SelectedGuid));
            _hint.Text = item is null ? "Начисления показаны только по плательщику этого платежа."
                : $"По начислению осталось закрыть {FinanceMoney.Format(item.Remaining)}.";
        }
    }

    /// <summary>
    /// Text box with a header and placeholder at the shared minimum width used by both editors.
    /// </summary>
    private static TextBox Field(string header, string placeholder = "") => new()
    {
        Header = header,
        PlaceholderText = placeholder,
        MinWidth = 220
    };

    private static TextBlock Line(string label, string value)
        => new() { Text = $"{label}: {value}", TextWrapping = TextWrapping.Wrap };

    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
    };

    /// <summary>
    /// Stacks the given elements vertically at the given minimum width. Content taller than 560
    /// scrolls vertically, and horizontal scrolling is disabled so long text wraps instead.
    /// </summary>
    private static ScrollViewer Form(double minWidth, params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 10, MinWidth = minWidth };
        foreach (var child in children) panel.Children.Add(child);
        return new ScrollViewer
        {
            Content = panel,
            MaxHeight = 560,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    private static DateTimeOffset? ToOffset(DateOnly? value)
        => value is { } date ? new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero) : null;

    /// <summary>
    /// Uses the picker value's own clock time rather than UTC, so the calendar day the user picked
    /// is the day stored.
    /// </summary>
    private static DateOnly? FromOffset(DateTimeOffset? value)
        => value is { } moment ? DateOnly.FromDateTime(moment.DateTime) : null;

    /// <summary>
    /// Turns blank or whitespace-only text into null and trims everything else, so empty pickers
    /// save as absent GUIDs.
    /// </summary>
    private static string? Empty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
