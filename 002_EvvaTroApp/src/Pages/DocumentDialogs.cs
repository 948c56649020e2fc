using EvvaTro.App.Services;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Documents;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static EvvaTro.App.Pages.DialogForms;

namespace EvvaTro.App.Pages;

/// <summary>Карточка, редактор и версии документа.</summary>
internal static class DocumentDialogs
{
    public static async Task<DocumentItem?> ShowEditorAsync(XamlRoot xamlRoot, DocumentItem? existing, IReadOnlyList<CaseItem> cases)
    {
        var title = Field("Название", existing?.Title);
        var type = Choice("Вид", DocumentTypes.Catalog.Select(item => ((string?)item.Code, item.Name)), existing?.DocType);
        var number = Field("Номер", existing?.Number);
        var date = DateField("Дата документа", existing?.DocDate);
        var direction = Choice("Направление", [("1", "Входящий"), ("2", "Исходящий"), ("3", "Внутренний")], (existing?.Direction ?? 2).ToString());
        var status = Choice("Статус", [("1", "Черновик"), ("2", "Готов"), ("3", "Подписан"), ("4", "Отправлен")], (existing?.PrepStatus ?? 1).ToString());
        var caseBox = Choice("Дело", cases.Select(item => ((string?)item.Guid, item.DisplayTitle)).Prepend((null, "(без дела)")), existing?.CaseGuid);
        var file = Field("Файл", existing?.FileName);
        var description = Field("Описание", existing?.Description, multiline: true);
        var error = ErrorText();
        var dialog = Dialog(xamlRoot, existing is null ? "Новый документ" : "Документ", "Сохранить",
            Form(title, type, number, date, direction, status, caseBox, file, description, error));
        DocumentItem? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (string.IsNullOrWhiteSpace(title.Text)) { args.Cancel = true; Show(error, "Укажите название документа."); return; }
            result = new DocumentItem
            {
                Guid = existing?.Guid ?? "", Title = title.Text.Trim(), DocType = Key(type), Number = number.Text, DocDate = ToDateOnly(date),
                Direction = int.Parse(Key(direction) ?? "2"), PrepStatus = int.Parse(Key(status) ?? "1"), CaseGuid = Key(caseBox),
                CaseTitle = cases.FirstOrDefault(item => item.Guid == Key(caseBox))?.DisplayTitle, FileName = file.Text, Description = description.Text,
                TemplateGuid = existing?.TemplateGuid, CreatedAt = existing?.CreatedAt,
            };
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? result : null;
    }

    public static async Task<DocumentVersion?> ShowVersionAsync(XamlRoot xamlRoot, DocumentItem document)
    {
        var file = Field("Файл новой версии", document.FileName);
        var note = Field("Что изменилось", null, multiline: true);
        var error = ErrorText();
        var dialog = Dialog(xamlRoot, "Новая версия: " + document.Title, "Добавить",
            Form(new TextBlock { Text = "Файл в базу не пишется: сохраняются имя файла и заметка.", TextWrapping = TextWrapping.WrapWholeWords }, file, note, error));
        DocumentVersion? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (string.IsNullOrWhiteSpace(file.Text)) { args.Cancel = true; Show(error, "Укажите файл версии."); return; }
            result = new DocumentVersion { FileName = file.Text.Trim(), Note = note.Text };
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? result : null;
    }

    public static async Task<bool> ConfirmDeleteAsync(XamlRoot xamlRoot, DocumentItem document) =>
        await AppDialogs.ShowAsync(new ContentDialog
        {
            Title = "Удалить документ?", Content = $"Карточка «{document.Title}» будет скрыта в этой базе.",
            PrimaryButtonText = "Удалить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close, XamlRoot = xamlRoot,
        }) == ContentDialogResult.Primary;

    public static async Task ShowCardAsync(XamlRoot xamlRoot, DocumentItem document, string? templateTitle)
    {
        var children = new List<UIElement>
        {
            Line("Вид", document.TypeName), Line("Номер", document.Number), Line("Дата", document.DateLabel), Line("Направление", document.DirectionLabel),
            Line("Статус", document.StatusLabel), Line("Дело", document.CaseTitle), Line("Файл", document.FileName), Line("Шаблон", templateTitle),
            Line("Описание", document.Description),
        };
        children.AddRange(document.Versions.Select(version => Line($"Версия {version.Number}", $"{version.FileName} {version.Note}".Trim())));
        await AppDialogs.ShowAsync(Dialog(xamlRoot, document.Title, null, Form([.. children]), "Закрыть"));
    }
}
