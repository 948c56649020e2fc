namespace EvvaTro.App.ViewModels;

/// <summary>
/// Вид строки выпадающего списка поиска: заголовок раздела, попадание в индекс,
/// одно из двух недавних (открытие карточки и повтор запроса), судебный орган
/// и строка «Показать все результаты».
/// </summary>
public enum SearchRowKind
{
    /// <summary>
    /// Values follow declaration order from 0, so code that stores or compares them by number
    /// depends on this order staying put.
    /// </summary>
    Header,
    Hit,
    RecentOpen,
    RecentQuery,
    Court,
    ShowAll,
}
