using Microsoft.UI.Xaml.Controls;

namespace EvvaTro.App.Pages;

/// <summary>
/// Picker GUID z výběru ze seznamu. Nepřipustí text, který není v seznamu.
/// </summary>
internal sealed class DialogSuggest
{
    /// <summary>
    /// Caps the suggestion list at 40 rows, whether it was filtered or not.
    /// </summary>
    public const int Limit = 40;
    IReadOnlyList<Item> _items;
    /// <summary>
    /// Shown as the box text only when the initial GUID is blank.
    /// </summary>
    readonly string _emptyName;

    public DialogSuggest(
        string header,
        IEnumerable<(string Guid, string Name)> items,
        string selectedGuid,
        string placeholder,
        string emptyName = "",
        bool enabled = true)
    {
        _emptyName = emptyName;
        _items = items.Select(item => new Item(item.Guid, item.Name)).ToList();
        SelectedGuid = selectedGuid ?? "";

        // TextFor reads _items, so the item list must be built before the box is created.
        Box = new AutoSuggestBox { Header = header, PlaceholderText = placeholder, Text = TextFor(SelectedGuid) };
        Box.IsEnabled = enabled;
        Box.MinWidth = 220;
        Box.UpdateTextOnSelect = true;

        Box.TextChanged += OnTextChanged;
        Box.SuggestionChosen += OnChosen;
        Box.QuerySubmitted += OnSubmitted;
    }

    public AutoSuggestBox Box { get; }
    public string SelectedGuid { get; private set; }

    public event Action Changed;

    /// <summary>
    /// Keeps preferredGuid, or else the current GUID, if it is still in the new list; otherwise it
    /// clears both the GUID and the text. Changed fires only if the selection really differs.
    /// </summary>
    public void ReplaceItems(IEnumerable<(string Guid, string Name)> items, string preferredGuid = null)
    {
        _items = items.Select(item => new Item(item.Guid, item.Name)).ToList();
        var keep = preferredGuid ?? SelectedGuid;
        if (!string.IsNullOrWhiteSpace(keep) && _items.Any(item => Same(item.Guid, keep)))
            SetGuid(keep, TextFor(keep));
        else
            SetGuid("", "");
    }

    void OnTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Naše vlastní nastavení nabídky nechceme vracet zpět jako výběr.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        var query = sender.Text?.Trim() ?? "";
        sender.ItemsSource = Filter(query);
        // Clearing the text clears the selection; the null text leaves the box text as the user
        // typed it.
        if (query.Length == 0) SetGuid("", null);
        else
        {
            // Typing selects only a full, case-insensitive name match, so "Ab" matches "ab" but
            // not "Abc". Partial text leaves the GUID empty.
            var exact = _items.FirstOrDefault(item => string.Equals(item.Name, query, StringComparison.CurrentCultureIgnoreCase));
            SetGuid(exact?.Guid ?? "", null);
        }
    }

    void OnChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        if (args.SelectedItem is not Item item) return;
        SetGuid(item.Guid, item.Name);
    }

    void OnSubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        if (args.ChosenSuggestion is Item chosen)
        {
            SetGuid(chosen.Guid, chosen.Name);
            return;
        }
        var query = args.QueryText?.Trim() ?? "";
        // With no suggestion chosen, submitting takes the first substring match and replaces the
        // text with its full name. With no match, the GUID is cleared and the typed text stays.
        var exact = query.Length == 0 ? null : Filter(query).FirstOrDefault();
        if (exact is null) SetGuid("", null);
        else SetGuid(exact.Guid, exact.Name);
    }

    void SetGuid(string guid, string text = null)
    {
        // Blank-to-blank and case-only GUID changes do not count. For example, "" to null and "A1"
        // to "a1" fire nothing, while "" to "x" fires Changed.
        var changed = !Same(SelectedGuid, guid) && !(string.IsNullOrWhiteSpace(SelectedGuid) && string.IsNullOrWhiteSpace(guid));
        SelectedGuid = guid ?? "";
        if (text is not null) Box.Text = text;
        if (changed) Changed?.Invoke();
    }

    List<Item> Filter(string query)
    {
        IEnumerable<Item> rows = _items;
        if (query.Length > 0) rows = rows.Where(item => item.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase));
        return rows.Take(Limit).ToList();
    }

    string TextFor(string guid)
    {
        if (string.IsNullOrWhiteSpace(guid)) return _emptyName;
        // A GUID that is not in the list yields an empty string, not _emptyName.
        return _items.FirstOrDefault(item => Same(item.Guid, guid))?.Name ?? "";
    }

    /// <summary>
    /// A blank left side never matches, even when the right side is also blank.
    /// </summary>
    static bool Same(string left, string right) =>
        !string.IsNullOrWhiteSpace(left) && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    sealed record Item(string Guid, string Name)
    {
        /// <summary>
        /// The box shows each suggestion through ToString, so the name is what appears in the list.
        /// </summary>
        public override string ToString() => Name;
    }
}
