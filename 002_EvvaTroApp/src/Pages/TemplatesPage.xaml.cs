/*
 * Code-behind for the template list page: it forwards user actions to the view model and to the
 * dialogs in TemplateDialogs. On navigation it takes an optional template guid, loads the list
 * through the view model and then selects that template. While the page is loaded it reloads the
 * list whenever the shared local workspace reports a path or data change. Creating, editing,
 * deleting and generating all first require AppSession to have an actor. Any exception from the
 * dialogs or the view model is shown to the user as a tip with its message.
 */
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Documents;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages;

/// <summary>
/// Готовые документы — подраздел «Документов», рядом с «Все документы».
///
/// Это редактор текстовых шаблонов, где текст пишет сам юрист. Движок берёт
/// его как есть и заменяет <c>{переменные}</c> значениями из карточек дела,
/// а собранный документ появляется в разделе «Все документы».
/// </summary>
public sealed partial class TemplatesPage : Page
{
    public TemplatesViewModel Vm { get; } = new();

    // Шаблон, присланный из другого раздела («Открыть в шаблонах»). На этот
    // момент список ещё не загружен, поэтому выбор мы откладываем до загрузки.
    private string? _pendingGuid;

    public TemplatesPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A parameter that is not a string becomes null, so plain navigation simply loads the list
        // with nothing preselected.
        _pendingGuid = e.Parameter as string;
        LoadAndSelectAsync();
    }

    private async Task LoadAndSelectAsync()
    {
        // Selection runs only after loading finishes, since SelectByGuid needs the loaded items;
        // the guid is cleared afterwards so a later reload does not select it again.
        await Vm.LoadAsync();
        if (!string.IsNullOrWhiteSpace(_pendingGuid))
        {
            Vm.SelectByGuid(_pendingGuid);
            _pendingGuid = null;
        }
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // One handler serves both events because either one only needs a reload; the matching
        // unsubscription in Page_Unloaded stops the long-lived workspace object from calling into
        // a page that is no longer shown.
        Core.Workspace.LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
        Core.Workspace.LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        Core.Workspace.LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
        Core.Workspace.LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
        // Vm.Cancel is called after the handlers are detached, so no workspace event can start a
        // new load once the page has unloaded.
        Vm.Cancel();
    }

    /// <summary>
    /// Рабочая папка сменилась или данные в ней обновились — список
    /// перечитывается в потоке интерфейса.
    /// </summary>
    private void Workspace_PathChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());

    private async void Retry_Click(object sender, RoutedEventArgs e) =>
        await Vm.LoadAsync();

    private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) =>
        Vm.SearchText = sender.Text ?? "";

    private void Category_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        Vm.CategoryFilter = TagOf(CategoryFilterBox);

    private async void New_Click(object sender, RoutedEventArgs e) => await EditAsync(null);

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected the button does nothing and shows no message.
        if (Vm.Selected is { } template) await EditAsync(template);
    }

    private async void Generate_Click(object sender, RoutedEventArgs e) => await GenerateAsync();

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is not { } template) return;

        try
        {
            // Unlike EditAsync and GenerateAsync, this actor check runs inside the try, so a
            // failure while showing the tip is caught as well.
            if (!AppSession.Current.HasActor)
            {
                await TemplateDialogs.TipAsync(XamlRoot, "Нужен профиль",
                    "Сначала выберите в настройках карточку «Я в этой базе».");
                return;
            }
            if (await TemplateDialogs.ConfirmDeleteAsync(XamlRoot, template))
                await Vm.DeleteAsync(template.Guid);
        }
        catch (Exception ex)
        {
            await TemplateDialogs.TipAsync(XamlRoot, "Шаблоны", ex.Message);
        }
    }

    private void List_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Only clicks on DocumentTemplate items change the selection.
        if (e.ClickedItem is DocumentTemplate t) Vm.Selected = t;
    }

    private async void List_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (Vm.Selected is { } t) await TemplateDialogs.ShowCardAsync(XamlRoot, t);
    }

    private async Task EditAsync(DocumentTemplate? existing)
    {
        if (!AppSession.Current.HasActor)
        {
            await TemplateDialogs.TipAsync(XamlRoot, "Нужен профиль",
                "Сначала выберите в настройках карточку «Я в этой базе». Без неё шаблон нельзя сохранить.");
            return;
        }

        try
        {
            // Passing null opens the editor for a new template; a null result means nothing should
            // be saved.
            var saved = await TemplateDialogs.ShowEditorAsync(XamlRoot, existing);
            if (saved is null) return;
            await Vm.SaveAsync(saved);
        }
        catch (Exception ex)
        {
            await TemplateDialogs.TipAsync(XamlRoot, "Шаблоны", ex.Message);
        }
    }

    private async Task GenerateAsync()
    {
        if (!AppSession.Current.HasActor)
        {
            await TemplateDialogs.TipAsync(XamlRoot, "Нужен профиль",
                "Сначала выберите в настройках карточку «Я в этой базе».");
            return;
        }

        try
        {
            // The list the page already holds is reused when it has items; if it is empty, the
            // templates are fetched straight from the document service.
            var templates = Vm.Items.Count > 0
                ? Vm.Items.ToList()
                : await Core.Documents.LocalDocumentService.Current.ListTemplatesAsync();
            var cases = await Core.Cases.LocalCaseService.Current.ListAsync();
            var choice = await TemplateDialogs.ShowGenerateAsync(
                XamlRoot, templates, cases, Vm.Selected);
            if (choice is null) return;

            var produced = await Vm.GenerateAsync(choice.TemplateGuid, choice.CaseGuid, choice.CaseTitle);
            await TemplateDialogs.TipAsync(XamlRoot, "Документ собран",
                $"«{produced.Title}» появился в разделе «Все документы». Файла нет — как на Mac.");
        }
        catch (Exception ex)
        {
            await TemplateDialogs.TipAsync(XamlRoot, "Шаблоны", ex.Message);
        }
    }

    private static string? TagOf(ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag as string is { } t && !string.IsNullOrWhiteSpace(t) ? t : null;
}
