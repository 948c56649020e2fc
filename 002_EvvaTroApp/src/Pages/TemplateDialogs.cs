/*
 * Builds and shows the modal dialogs for document templates: an editor, a generate-document
 * picker, a read-only card and a delete confirmation. Each dialog is assembled from the shared
 * helpers at the bottom into a scrollable form, then handed to AppDialogs.ShowAsync. The editor
 * and generate dialogs validate inside a Closing handler, which cancels the close and shows the
 * error text when input is missing. Otherwise the handler fills a captured result variable, which
 * the method returns only if the dialog ended with the primary button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvvaTro.App.Services;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Documents;

namespace EvvaTro.App.Pages;

internal static class TemplateDialogs
{
    /// <summary>
    /// Returns a new DocumentTemplate built from the form, or null when the user cancels or the
    /// template is built-in. The caller receives a fresh object even when editing and decides how
    /// to store it.
    /// </summary>
    public static async Task<DocumentTemplate?> ShowEditorAsync(XamlRoot xamlRoot, DocumentTemplate? existing)
    {
        // Built-in templates never reach the form: a tip is shown instead and null is returned, so
        // no edit result exists for them.
        if (existing?.IsBuiltin == true)
        {
            await TipAsync(xamlRoot, "Типовой шаблон", "Типовой шаблон нельзя изменить или удалить.");
            return null;
        }

        var title = Field("Название", "Исковое заявление…");
        title.Text = existing?.Title ?? "";
        var description = Field("Описание", "для чего этот шаблон");
        description.Text = existing?.Description ?? "";
        var fileName = Field("Имя файла", "claim.docx");
        fileName.Text = existing?.FileName ?? "";
        var placeholders = Field("Поля через запятую", "суд, истец, ответчик");
        // Placeholders are shown as one comma-separated line, and SplitPlaceholders turns that
        // line back into a list on save.
        placeholders.Text = existing is null ? "" : string.Join(", ", existing.Placeholders);
        var categories = DocumentTemplateCategories.All.ToList();
        // Keeps a category that is not in the standard list selectable, so opening and saving such
        // a template does not silently drop its category.
        if (!string.IsNullOrWhiteSpace(existing?.Category) &&
            !categories.Contains(existing!.Category!))
        {
            categories.Add(existing.Category!);
        }
        // Category items use the same string as both key and label, so SelectedGuid here holds the
        // category name itself. A new template starts on the first standard category.
        var category = new DialogSuggest("Категория",
            categories.Select(item => (item, item)),
            existing?.Category ?? DocumentTemplateCategories.All[0],
            "категория");
        // The document type is optional and starts from the template's current DocType, or no
        // selection for a new template.
        var type = new DialogSuggest("Вид документа",
            EvvaTro.Core.Documents.DocumentTypes.Catalog.Select(item => (item.Item1, item.Item2)),
            existing?.DocType,
            "необязательно");
        var error = ErrorText();
        // Stays null until the Closing handler accepts the input. Any other way of closing returns
        // null from the method.
        DocumentTemplate? result = null;
        var dialog = new ContentDialog
        {
            Title = existing is null ? "Новый шаблон" : existing.Title,
            Content = Form(
                420,
                Caption("Байты шаблона в базу не пишутся. Сборка создаёт карточку документа, как на Mac."),
                error,
                title,
                description,
                fileName,
                category.Box,
                type.Box,
                placeholders),
            PrimaryButtonText = existing is null ? "Создать" : "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        // Runs before the dialog closes. Setting args.Cancel keeps it open so the user can fix the
        // input shown in the error text.
        dialog.Closing += (_, args) =>
        {
            // Cancel or any other non-primary close skips validation and leaves result null.
            if (args.Result != ContentDialogResult.Primary)
            {
                return;
            }
            var value = title.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(value))
            {
                error.Text = "Укажите название шаблона.";
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }
            // Only title and category are required. Every other field has a fallback below.
            if (string.IsNullOrWhiteSpace(category.SelectedGuid))
            {
                error.Text = "Выберите категорию.";
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }
            // When editing, the copy carries over identity, usage count and source tree, so the
            // saved template keeps its link to the existing record. The user cannot edit those
            // fields here.
            result = existing is null
                ? new DocumentTemplate()
                : new DocumentTemplate
                {
                    Guid = existing.Guid,
                    IsBuiltin = existing.IsBuiltin,
                    UsageCount = existing.UsageCount,
                    SourceTree = existing.SourceTree,
                };
            result.Title = value;
            result.Description = EmptyToNull(description.Text);
            // A blank file name falls back to "document.docx". Otherwise the trimmed text is kept,
            // with no check on the extension.
            result.FileName = string.IsNullOrWhiteSpace(fileName.Text)
                ? "document.docx"
                : fileName.Text.Trim();
            result.Category = category.SelectedGuid;
            result.DocType = EmptyToNull(type.SelectedGuid);
            result.Placeholders = SplitPlaceholders(placeholders.Text);
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary
            ? result
            : null;
    }

    /// <summary>
    /// Lets the user pick a template and an optional case. It returns their Guids and the case
    /// title, or null on cancel or when there are no templates.
    /// </summary>
    public static async Task<GenerateChoice?> ShowGenerateAsync(
        XamlRoot xamlRoot,
        IReadOnlyList<DocumentTemplate> templates,
        IReadOnlyList<CaseItem> cases,
        DocumentTemplate? selected)
    {
        if (templates.Count == 0)
        {
            await TipAsync(
                xamlRoot,
                "Нет шаблонов",
                "Сначала добавьте шаблон в разделе «Шаблоны».");
            return null;
        }
        // Preselects the given template, or the first in the list, so SelectedGuid starts out
        // non-empty when the list has items.
        var template = new DialogSuggest(
            "Шаблон",
            templates.Select(item => (item.Guid, item.Title)),
            selected?.Guid ?? templates[0].Guid,
            "выберите шаблон");
        // A case with a blank title is listed under its Guid, so every case still has a visible
        // label.
        var caseBox = new DialogSuggest(
            "Дело",
            cases.Select(item => (item.Guid, string.IsNullOrWhiteSpace(item.Title) ? item.Guid : item.Title)),
            null,
            "необязательно");
        var fields = new TextBlock
        {
            Text = PlaceholdersOf(FindTemplate(templates, template.SelectedGuid)),
            TextWrapping = TextWrapping.WrapWholeWords,
        };
        // Keeps the field preview in step with the chosen template. The lookup matches Guids
        // case-insensitively.
        template.Changed += () =>
            fields.Text = PlaceholdersOf(FindTemplate(templates, template.SelectedGuid));
        var error = ErrorText();
        GenerateChoice? result = null;
        var dialog = new ContentDialog
        {
            Title = "Собрать документ",
            Content = Form(
                420,
                Caption("Создаётся карточка исходящего документа. Файл не генерируется: на Mac тоже только метаданные."),
                error,
                template.Box,
                caseBox.Box,
                Caption("Подставляемые поля"),
                fields),
            PrimaryButtonText = "Собрать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        dialog.Closing += (_, args) =>
        {
            if (args.Result != ContentDialogResult.Primary)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(template.SelectedGuid))
            {
                error.Text = "Выберите шаблон.";
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }
            // The case title is looked up case-insensitively by Guid. CaseGuid becomes null when
            // no case was chosen.
            var selectedCase = cases.FirstOrDefault(item =>
                string.Equals(item.Guid, caseBox.SelectedGuid, StringComparison.OrdinalIgnoreCase));
            result = new GenerateChoice(
                template.SelectedGuid,
                string.IsNullOrWhiteSpace(caseBox.SelectedGuid) ? null : caseBox.SelectedGuid,
                selectedCase?.Title);
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? result : null;
    }

    /// <summary>
    /// Read-only summary. Labels come from the template's own label properties, and a blank file
    /// name or description is replaced by a dash or a "no description" caption.
    /// </summary>
    public static async Task ShowCardAsync(XamlRoot xamlRoot, DocumentTemplate template)
    {
        var dialog = new ContentDialog
        {
            Title = template.Title,
            Content = Form(
                420,
                Line("Категория", template.CategoryLabel),
                Line("Вид", template.TypeName),
                Line("Файл", string.IsNullOrWhiteSpace(template.FileName) ? "—" : template.FileName),
                Line("Тип", template.KindLabel),
                Line("Сборки", template.UsageLabel),
                Line("Поля", template.PlaceholdersLabel),
                Caption(string.IsNullOrWhiteSpace(template.Description)
                    ? "Описания нет."
                    : template.Description)),
            CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = xamlRoot,
        };
        await AppDialogs.ShowAsync(dialog);
    }

    public static async Task<bool> ConfirmDeleteAsync(XamlRoot xamlRoot, DocumentTemplate template)
    {
        // Close is the default button, so pressing Enter cancels rather than deletes. Only the
        // primary button returns true.
        var dialog = new ContentDialog
        {
            Title = "Удалить шаблон?",
            Content = template.Title + " будет скрыт из раздела. Типовые шаблоны удалить нельзя.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = xamlRoot,
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary;
    }

    public static Task TipAsync(XamlRoot xamlRoot, string title, string message) =>
        AppDialogs.TipAsync(xamlRoot, title, message);

    private static DocumentTemplate? FindTemplate(
        IReadOnlyList<DocumentTemplate> templates,
        string? guid) =>
        templates.FirstOrDefault(item =>
            string.Equals(item.Guid, guid, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Example: placeholders ["court", "plaintiff"] give "{court}, {plaintiff}." followed by a note
    /// that case values are not filled in. An empty list and a null template each get their own
    /// message.
    /// </summary>
    private static string PlaceholdersOf(DocumentTemplate? template)
    {
        if (template is null)
        {
            return "Выберите шаблон.";
        }
        return template.Placeholders.Count == 0
            ? "У этого шаблона нет списка полей. Значения из дела всё равно не подставляются."
            : string.Join(", ", template.Placeholders.Select(item => "{" + item + "}")) +
              ". Значения из дела не подставляются — как на Mac.";
    }

    /// <summary>
    /// Splits on spaces, commas, semicolons and line breaks, drops empty pieces and removes
    /// case-insensitive duplicates, keeping the first spelling. Example: "court, plaintiff;
    /// Court\ndefendant" gives ["court", "plaintiff", "defendant"]. Because spaces also split, a
    /// multi-word name becomes several placeholders.
    /// </summary>
    private static List<string> SplitPlaceholders(string? text) =>
        (text ?? "")
            .Split([' ', ',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// Trims the text and turns blank input into null. Example: "  note " gives "note", and "   "
    /// gives null.
    /// </summary>
    private static string? EmptyToNull(string? value)
    {
        var result = value?.Trim();
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    private static TextBox Field(string header, string? placeholder = null) =>
        new()
        {
            Header = header,
            PlaceholderText = placeholder,
            TextWrapping = TextWrapping.Wrap,
            MinWidth = 220,
        };

    private static TextBlock Line(string label, string value) =>
        new()
        {
            Text = label + ": " + value,
            TextWrapping = TextWrapping.WrapWholeWords,
        };

    private static TextBlock Caption(string text) =>
        new()
        {
            Text = text,
            TextWrapping = TextWrapping.WrapWholeWords,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
        };

    /// <summary>
    /// Starts collapsed and takes no space. The Closing handlers set its text and make it visible
    /// when validation fails.
    /// </summary>
    private static TextBlock ErrorText() =>
        new()
        {
            Foreground = (Microsoft.UI.Xaml.Media.Brush)
                Application.Current.Resources["SystemFillColorCriticalBrush"],
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed,
        };

    /// <summary>
    /// Stacks the children with 10-pixel spacing inside a ScrollViewer capped at 560 pixels high.
    /// Horizontal scrolling is disabled so the wrapping text blocks wrap to the dialog width
    /// instead of growing sideways.
    /// </summary>
    private static ScrollViewer Form(double minWidth, params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 10, MinWidth = minWidth };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        return new ScrollViewer
        {
            Content = panel,
            MaxHeight = 560,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    /// <summary>
    /// Result of the generate dialog. CaseGuid and CaseTitle are null when no case was picked.
    /// </summary>
    public sealed record GenerateChoice(
        string TemplateGuid,
        string? CaseGuid,
        string? CaseTitle);
}
