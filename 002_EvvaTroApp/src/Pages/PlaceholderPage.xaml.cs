/*
 * Shows a generic page for menu sections whose module is not yet connected. Navigation delivers
 * either a PlaceholderSection object or its string tag. OnNavigatedTo resolves that to a section,
 * copies its title, subtitle and message into the page's properties, then refreshes the compiled
 * bindings so the view shows them. PlaceholderSection holds the fixed set of known sections as
 * static instances and maps tags to them.
 */
using System.CodeDom.Compiler;
using EvvaTro.App.Pages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages;

/// <summary>
/// Плейсхолдер для разделов, где модуль ещё не подключён. Выбранный пункт меню
/// передаётся через навигацию объектом PlaceholderSection — страница лишь
/// заполняет свои поля, без знания о конкретном разделе.
/// </summary>
public sealed partial class PlaceholderPage : Page
{
    /// <summary>
    /// Defaults shown before navigation. The private setters mean only OnNavigatedTo changes these
    /// values. They raise no change notification, so new values reach the view only through
    /// Bindings.Update.
    /// </summary>
    public string TitleText { get; private set; } = "Раздел";
    public string SubtitleText { get; private set; } = "";
    public string MessageText { get; private set; } = "";

    public PlaceholderPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A PlaceholderSection parameter is used as is; otherwise a string parameter is looked up
        // as a tag, so "acts" yields Acts. Null, or a parameter of any other type, makes both
        // steps produce null.
        PlaceholderSection? section = e.Parameter as PlaceholderSection
                                       ?? PlaceholderSection.Find(e.Parameter as string);
        // An unknown tag or a missing parameter falls back to generic text instead of failing.
        if (section is null)
        {
            TitleText = "Раздел";
            SubtitleText = "Неизвестный пункт меню.";
            MessageText = "Этот раздел ещё не описан.";
        }
        else
        {
            TitleText = section.Title;
            SubtitleText = section.Subtitle;
            MessageText = section.Message;
        }
        // Re-evaluates the x:Bind bindings. Without it the page would keep its initial text.
        Bindings.Update();
    }
}

/// <summary>Описание заглушаемого раздела; объект передаётся в навигацию целиком.</summary>
public sealed class PlaceholderSection
{
    /// <summary>
    /// Find matches tags against literal strings, so each Tag must equal its switch arm.
    /// </summary>
    public required string Tag { get; init; }
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    public required string Message { get; init; }

    public static PlaceholderSection Time { get; } = new()
    {
        Tag = "time",
        Title = "Время",
        Subtitle = "Учёт времени по делам и задачам.",
        Message = "Учёт времени открывается из пункта «Время» в сайдбаре.",
    };

    public static PlaceholderSection Templates { get; } = new()
    {
        Tag = "templates",
        Title = "Шаблоны",
        Subtitle = "Шаблоны документов.",
        Message = "Раздел открывается из пункта «Шаблоны» в сайдбаре.",
    };

    public static PlaceholderSection Attorney { get; } = new()
    {
        Tag = "attorney",
        Title = "Доверенности и ордера",
        Subtitle = "Доверенности и ордера по делам.",
        Message = "Раздел открывается из пункта «Доверенности и ордера» в сайдбаре.",
    };

    public static PlaceholderSection Acts { get; } = new()
    {
        Tag = "acts",
        Title = "Акты",
        Subtitle = "Акты выполненных работ.",
        Message = "Раздел открывается из пункта «Акты» в сайдбаре.",
    };

    public static PlaceholderSection Invoices { get; } = new()
    {
        Tag = "invoices",
        Title = "Счета",
        Subtitle = "Счета клиентам.",
        Message = "Раздел открывается из пункта «Счета» в сайдбаре.",
    };

    public static PlaceholderSection Payments { get; } = new()
    {
        Tag = "payments",
        Title = "Платежи",
        Subtitle = "Поступления и разноска.",
        Message = "Раздел открывается из пункта «Платежи» в сайдбаре.",
    };

    public static PlaceholderSection IntentLab { get; } = new()
    {
        Tag = "intent-lab",
        Title = "Разбор запросов",
        Subtitle = "Модуль разбора запросов не подключён.",
        Message = "Раздел откроется, когда модуль будет подключён.",
    };

    /// <summary>
    /// The match is exact and case-sensitive, so "Time" or null returns null. A new section needs
    /// both a static instance and an arm here.
    /// </summary>
    public static PlaceholderSection? Find(string? tag) =>
        tag switch
        {
            "time" => Time,
            "templates" => Templates,
            "attorney" => Attorney,
            "acts" => Acts,
            "invoices" => Invoices,
            "payments" => Payments,
            "intent-lab" => IntentLab,
            _ => null,
        };
}
