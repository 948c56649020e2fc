/*
 * Code-behind for the documents screen, which drives DocumentsViewModel from XAML events and
 * dialogs. On navigation it loads the list and then selects the document whose guid was passed as
 * the navigation parameter. While the page is loaded, it reloads whenever the shared workspace
 * reports a path or data change. Create, template, edit, version and delete actions first require
 * an actor in AppSession, then collect input through a dialog and hand the result to the view
 * model. Exceptions from these actions are shown as a tip containing the exception message.
 */
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Documents;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages;

/// <summary>
/// Экран «Документы» — как на Mac.
///
/// Документ — не файл на диске, а строка в базе с шаблоном и подтянутыми
/// реквизитами. Файла у документа может не быть.
/// </summary>
public sealed partial class DocumentsPage : Page
{
    public DocumentsViewModel Vm { get; } = new();

    /// <summary>
    /// Guid from the navigation parameter, kept until the load finishes; it is cleared after one
    /// selection attempt.
    /// </summary>
    private string? _pendingGuid;

    public DocumentsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Раздел может открыться с конкретным документом — карточка дела
    /// передаёт его guid. Выбираем именно его, а не первый в списке.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _pendingGuid = e.Parameter as string;
        // Not awaited, so OnNavigatedTo returns at once and the list fills in when the load
        // completes.
        _ = LoadAndSelectAsync();
    }

    private async Task LoadAndSelectAsync()
    {
        await Vm.LoadAsync();
        // Selection runs only after LoadAsync, because SelectByGuid needs the loaded list. A
        // missing, non-string or blank parameter leaves the view model's default selection.
        if (!string.IsNullOrWhiteSpace(_pendingGuid))
        {
            Vm.SelectByGuid(_pendingGuid);
            _pendingGuid = null;
        }
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Both events share one handler. Subscribing on Loaded and removing on Unloaded keeps the
        // subscriptions paired each time the page enters and leaves the tree.
        Core.Workspace.LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
        Core.Workspace.LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        Core.Workspace.LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
        Core.Workspace.LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
        // Leaving the page also calls Cancel on the view model, after the workspace handlers are
        // detached.
        Vm.Cancel();
    }

    private void Workspace_PathChanged(object? sender, EventArgs e)
    {
        // Событие приходит не из UI-потока — перечитываем на нём, иначе
        // свойства VM пойдут в начинку списка с другого потока.
        DispatcherQueue.TryEnqueue(async () => { await Vm.LoadAsync(); });
    }

    // --- кнопки

    private async void Retry_Click(object sender, RoutedEventArgs e) => await Vm.LoadAsync();

    private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // A null Text becomes an empty string, so SearchText is never set to null from here.
        Vm.SearchText = sender.Text ?? "";
    }

    private void Direction_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => Vm.DirectionFilter = TagOf(DirectionFilterBox);

    private void Status_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => Vm.StatusFilter = TagOf(StatusFilterBox);

    /// <summary>Теги могут прийти пустой строкой — для «все» это такое же «нет фильтра».</summary>
    private static string? TagOf(ComboBox box)
    {
        // Reads the Tag of the selected ComboBoxItem. For example, Tag "" or "  " yields null, and
        // no selection or a non-string Tag also yields null.
        var tag = (box.SelectedItem as ComboBoxItem)?.Tag as string;
        return string.IsNullOrWhiteSpace(tag) ? null : tag;
    }

    private async void New_Click(object sender, RoutedEventArgs e) => await EditAsync(null);

    private async void FromTemplate_Click(object sender, RoutedEventArgs e)
    {
        // The actor is checked before any templates or cases are loaded, so a user without a
        // profile sees only the tip.
        if (!AppSession.Current.HasActor)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Нужен профиль",
                "Сначала выберите в настройках карточку «Я в этой базе».");
            return;
        }

        try
        {
            var templates = await Vm.ListTemplatesAsync();
            var cases = await LocalCaseService.Current.ListAsync();
            var pick = await TemplateDialogs.ShowGenerateAsync(
                XamlRoot, templates, cases, selected: null);
            // A null pick means the dialog closed without a choice, so nothing is generated.
            if (pick is null) return;

            var document = await Vm.GenerateFromTemplateAsync(
                pick.TemplateGuid, pick.CaseGuid, pick.CaseTitle);
            // Как на Mac: документ зарегистрирован, но файла у него нет.
            // Это не ошибка, так и задумано.
            await AgreementDialogs.TipAsync(
                XamlRoot,
                "Документ собран",
                $"«{document.Title}» добавлен в список. Файла нет — как на Mac.");
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Документы", ex.Message);
        }
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is { } document)
            await EditAsync(document);
    }

    private async void Version_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected document the button does nothing; the actor check runs only when
        // something is selected.
        if (Vm.Selected is not { } document) return;

        try
        {
            if (!AppSession.Current.HasActor)
            {
                await AgreementDialogs.TipAsync(XamlRoot, "Нужен профиль",
                    "Сначала выберите в настройках карточку «Я в этой базе».");
                return;
            }

            var version = await DocumentDialogs.ShowVersionAsync(XamlRoot, document);
            if (version is null) return;

            await Vm.AddVersionAsync(document.Guid, version);
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Документы", ex.Message);
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is not { } document) return;

        try
        {
            if (!AppSession.Current.HasActor)
            {
                await AgreementDialogs.TipAsync(XamlRoot, "Нужен профиль",
                    "Сначала выберите в настройках карточку «Я в этой базе».");
                return;
            }
            // DeleteAsync runs only when the confirmation dialog returns true.
            if (await DocumentDialogs.ConfirmDeleteAsync(XamlRoot, document))
                await Vm.DeleteAsync(document.Guid);
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Документы", ex.Message);
        }
    }

    private void List_ItemClick(object sender, ItemClickEventArgs e)
    {
        // A single click sets Vm.Selected, and the double-tap handler below acts on that value
        // rather than on the tapped element.
        if (e.ClickedItem is DocumentItem document)
            Vm.Selected = document;
    }

    private async void List_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (Vm.Selected is { } document)
        {
            // Название шаблона берём по guid — у строки документа его нет, только guid.
            string? templateTitle = null;
            // When the guid is blank, or the template lookup returns null, the card is shown with
            // a null template title.
            if (!string.IsNullOrWhiteSpace(document.TemplateGuid))
            {
                var template = await LocalDocumentService.Current.GetTemplateAsync(document.TemplateGuid!);
                templateTitle = template?.Title;
            }
            await DocumentDialogs.ShowCardAsync(XamlRoot, document, templateTitle);
        }
    }

    private async Task EditAsync(DocumentItem? existing)
    {
        if (!AppSession.Current.HasActor)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Нужен профиль",
                "Сначала выберите в настройках карточку «Я в этой базе». Без неё документ нельзя сохранить.");
            return;
        }

        try
        {
            // Дела для выбора берём из локальной базы.
            var cases = await LocalCaseService.Current.ListAsync();
            var candidate = await DocumentDialogs.ShowEditorAsync(XamlRoot, existing, cases);
            if (candidate is null) return;   // отмена
            // isNew comes from the argument: New_Click passes null, so isNew is true, while
            // Edit_Click passes the selected item, so isNew is false.
            await Vm.SaveAsync(candidate, isNew: existing is null);
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Документы", ex.Message);
        }
    }
}
