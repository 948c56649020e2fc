/*
 * Lists agreements through AgreementsViewModel and sends each user action to the agreement or
 * charge dialogs. On navigation it loads the list and, if a string parameter arrived, selects that
 * agreement once loading finishes. While loaded, it reloads whenever the workspace path or data
 * changes; on unload it detaches those handlers and cancels the view model. Creating, saving or
 * deleting an agreement, and saving a charge, first requires AppSession to have an actor; without
 * one a tip explains why and nothing is saved. Failures in these dialog flows are caught and shown
 * as a tip with the exception message.
 */
using System;
using System.Threading.Tasks;
using EvvaTro.App.ViewModels;
using EvvaTro.App.Services;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Finance;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages;

/// <summary>Список соглашений и добавление начислений.</summary>
public sealed partial class AgreementsPage : Page
{
    public AgreementsViewModel Vm { get; } = new();
    /// <summary>
    /// Guid of the agreement to select after the next load, held because selection must wait until
    /// the list is filled; cleared after use so later reloads do not select it again.
    /// </summary>
    private string? _pendingGuid;

    public AgreementsPage()
    {
        InitializeComponent();
        StatusFilterBox.SelectedIndex = 0;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _pendingGuid = e.Parameter as string;
        // The load is not awaited, so navigation is not held up; selection happens inside it after
        // the load completes.
        _ = LoadAndSelectAsync();
    }

    private async Task LoadAndSelectAsync()
    {
        await Vm.LoadAsync();
        // A missing parameter or one that is not a string yields null through `as`, so no
        // selection is attempted.
        if (!string.IsNullOrWhiteSpace(_pendingGuid))
        {
            Vm.SelectByGuid(_pendingGuid);
            _pendingGuid = null;
        }
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Both events share one handler, so either of them triggers a full reload.
        LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
        LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        // Without unsubscribing, the shared workspace instance would keep calling into this page
        // after it is unloaded.
        LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
        LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
        Vm.Cancel();
    }

    private void Workspace_PathChanged(object? sender, EventArgs e)
    {
        // The reload is queued on the page's dispatcher, so it runs on the UI thread whichever
        // thread raised the event.
        DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());
    }

    private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Null text becomes an empty string, so the view model always receives a non-null search
        // value.
        Vm.SearchText = sender.Text ?? "";
    }

    private void Status_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selected item's Tag is the filter value; the blank check below turns an empty or
        // whitespace tag into null, so the view model sees either a real tag or null.
        Vm.StatusFilter = (StatusFilterBox.SelectedItem as ComboBoxItem)?.Tag as string;
        if (string.IsNullOrWhiteSpace(Vm.StatusFilter))
            Vm.StatusFilter = null;
    }

    private async void Retry_Click(object sender, RoutedEventArgs e) => await Vm.LoadAsync();

    private async void New_Click(object sender, RoutedEventArgs e) => await EditAsync(null);

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is { } a)
            await EditAsync(a);
    }

    private async void AgreementsList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Only Agreement items open a card, and every dialog needs the page's XamlRoot.
        if (e.ClickedItem is not Agreement a || XamlRoot is null) return;
        try
        {
            var charges = await LocalFinanceService.Current.ListChargesAsync(a.Guid);
            var result = await AgreementDialogs.ShowCardAsync(XamlRoot, a, charges);
            switch (result.Action)
            {
                case AgreementCardAction.Edit:
                    // The list may have reloaded while the card was open, so editing goes ahead
                    // only if the clicked agreement is still contained in Vm.Items.
                    if (Vm.Items.Contains(a)) await EditAsync(a);
                    break;
                case AgreementCardAction.NewCharge:
                    await ChargeAsync(a);
                    break;
                case AgreementCardAction.OpenCharge:
                    // OpenCharge needs the charge's guid; without one, nothing happens.
                    if (result.ChargeGuid is { } chargeGuid)
                        await ChargeAsync(a, chargeGuid);
                    break;
            }
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Не удалось открыть соглашение", ex.Message);
        }
    }

    private async void Charge_Click(object sender, RoutedEventArgs e)
        => await ChargeAsync(Vm.Selected);

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is null || XamlRoot is null) return;
        if (!AppSession.Current.HasActor)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Сначала выберите себя",
                "В настройках укажите карточку «Я в этой базе». Без неё соглашение нельзя удалить.");
            return;
        }

        // DefaultButton is Close, so pressing Enter cancels rather than deletes.
        var dlg = new ContentDialog
        {
            Title           = "Удалить соглашение?",
            Content         = $"{Vm.Selected.Title} будет скрыто в этой базе. Стороны и поручения останутся в файле, но карточка пропадёт из списка.",
            PrimaryButtonText = "Удалить",
            CloseButtonText   = "Отмена",
            DefaultButton     = ContentDialogButton.Close,
            XamlRoot          = XamlRoot
        };
        if (await AppDialogs.ShowAsync(dlg) != ContentDialogResult.Primary) return;

        try
        {
            // Vm.Selected is read again here, after the confirmation dialog has closed.
            await Vm.DeleteAsync(Vm.Selected);
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Не удалось удалить соглашение", ex.Message);
        }
    }

    private async Task EditAsync(Agreement? existing)
    {
        if (XamlRoot is null) return;
        if (!AppSession.Current.HasActor)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Сначала выберите себя",
                "В настройках укажите карточку «Я в этой базе». Без неё соглашение нельзя сохранить.");
            return;
        }

        try
        {
            var people = await LocalPersonService.Current.ListAsync();
            var cases  = await LocalCaseService.Current.ListAsync();
            // For an existing agreement the stored copy is fetched fresh, falling back to the list
            // item if the lookup returns null; a null source opens an empty editor for a new
            // agreement.
            var source = existing is null
                ? null
                : (await LocalFinanceService.Current.GetAsync(existing.Guid)) ?? existing;
            var edited = await AgreementDialogs.ShowEditorAsync(
                XamlRoot, source, people, cases, Vm.AllForParentPicker(source?.Guid));
            if (edited is null) return;
            // The second argument is true only when creating, i.e. when the editor was opened
            // without an existing agreement.
            await Vm.SaveAsync(edited, existing is null);
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot,
                existing is null ? "Не удалось создать соглашение" : "Не удалось сохранить соглашение",
                ex.Message);
        }
    }

    private async Task ChargeAsync(Agreement? preset, string? chargeGuid = null)
    {
        if (XamlRoot is null) return;
        if (!AppSession.Current.HasActor)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Сначала выберите себя",
                "В настройках укажите карточку «Я в этой базе». Без неё начисление нельзя сохранить.");
            return;
        }

        try
        {
            var priced = Vm.AgreementsWithPrice();
            // Having no priced agreements blocks only new charges; opening an existing charge by
            // guid still proceeds.
            if (priced.Count == 0 && chargeGuid is null)
            {
                await AgreementDialogs.TipAsync(XamlRoot, "Начислить пока не по чему",
                    "Ни у одного соглашения нет условий цены. Сначала откройте соглашение и добавьте финансовое условие.");
                return;
            }

            Charge? existing = null;
            if (!string.IsNullOrWhiteSpace(chargeGuid))
            {
                // The null-forgiving operator is backed by the whitespace check above.
                existing = await LocalFinanceService.Current.GetChargeAsync(chargeGuid!);
                if (existing is null)
                {
                    await AgreementDialogs.TipAsync(XamlRoot, "Начисление не найдено",
                        "Эта запись больше не видна в открытой базе.");
                    return;
                }
            }

            var people = await LocalPersonService.Current.ListAsync();
            var cases  = await LocalCaseService.Current.ListAsync();
            // preset is null when Charge_Click runs with no agreement selected, so no preset guid
            // is passed then.
            var saved = await ChargeDialogs.ShowAsync(XamlRoot, existing, priced, people, cases,
                preset?.Guid);
            if (saved is null) return;
            // A dialog result is handled as either a new charge to create or an edited existing
            // one, checking Create first.
            if (saved.Create is not null)
                await Vm.CreateChargeAsync(saved.Create);
            else if (saved.Existing is not null)
                await Vm.SaveChargeAsync(saved.Existing);
        }
        catch (Exception ex)
        {
            // The error title depends only on whether a charge guid was passed in.
            await AgreementDialogs.TipAsync(XamlRoot,
                chargeGuid is null ? "Не удалось создать начисление" : "Не удалось сохранить начисление",
                ex.Message);
        }
    }
}
