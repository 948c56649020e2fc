using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.Soltedex;

namespace EvvaTro.App.ViewModels;

public sealed partial class BindingProgressStep : ObservableObject
{
    public BindingProgressStep(string title)
    {
        Title = title;
        Status = "Далее";
    }

    public string Title { get; }

    [ObservableProperty] public partial string Status { get; set; }
}

public sealed class ObservableChoiceList : ObservableCollection<BindingChoiceRow>
{
    public void Reset(IEnumerable<BindingChoice> choices)
    {
        Clear();
        foreach (BindingChoice choice in choices)
            Add(new BindingChoiceRow(choice));
    }

    /// <summary>
    /// Rows still on the empty "keep separate" option are left out, so only real links are
    /// returned. Two rows with the same local guid, in any letter case, make ToDictionary throw.
    /// </summary>
    public Dictionary<string, string> SelectedLinks() =>
        this.Where(row => !string.IsNullOrWhiteSpace(row.SelectedServerGuid))
            .ToDictionary(
                row => row.LocalGuid,
                row => row.SelectedServerGuid,
                StringComparer.OrdinalIgnoreCase);
}

public sealed partial class BindingChoiceRow : ObservableObject
{
    public BindingChoiceRow(BindingChoice choice)
    {
        LocalGuid = choice.LocalGuid;
        Kind = choice.Kind;
        LocalTitle = choice.LocalTitle;
        // The empty-guid option always comes first, so a row set to "" shows as "keep separate"
        // rather than as no selection.
        Options = new List<BindingOption>
        {
            new("", "Оставить отдельно — отправить как новую запись")
        };
        Options.AddRange(choice.Candidates.Select(item => new BindingOption(
            item.ServerGuid,
            $"{item.Title} ({item.Reason})")));
        // Ambiguous matches default to "keep separate" so the user must pick one; otherwise the
        // first candidate is preselected, and no candidates also gives "".
        SelectedServerGuid = choice.IsAmbiguous
            ? ""
            : choice.Candidates.FirstOrDefault()?.ServerGuid ?? "";
    }

    public string LocalGuid { get; }
    public string Kind { get; }
    public string LocalTitle { get; }
    public List<BindingOption> Options { get; }

    [ObservableProperty] public partial string SelectedServerGuid { get; set; } = "";
}

public sealed record BindingOption(string ServerGuid, string Label);
