/*
 * Displays one case and its participants, events, stages and tasks through CaseDetailViewModel,
 * which is loaded from the guid passed in on navigation. Each handler follows the same pattern: it
 * checks that a case or selection exists, shows a dialog, and then calls the matching Vm save or
 * delete method. Any exception is caught and shown as a tip containing its message. While the page
 * is loaded, it reloads the view model whenever the workspace path or data changes. The sync
 * toggle writes the deny flag straight into the workspace database and then reloads.
 * UpdateSyncAction must follow every load or reload so the menu text matches the stored flag.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvvaTro.App.Controls;
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Tasks;
using EvvaTro.Core.Workspace;
using EvvaTro.Soltedex;

namespace EvvaTro.App.Pages;


public sealed partial class CaseDetailPage : Page
{
    /// <summary>
    /// Created once with the page and reused for every load; all handlers read the current case and
    /// selections from this instance.
    /// </summary>
    public CaseDetailViewModel Vm { get; } = new();


    public CaseDetailPage()
    {
        InitializeComponent();
    }


    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The parameter is expected to be the case guid string; any other type becomes null
        // through the as cast. The task is discarded, so any exception from the load is not
        // observed here.
        _ = LoadCaseAsync(e.Parameter as string);
    }


    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Both events go to the same handler, so switching workspace and editing data both cause a
        // full reload.
        LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
        LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
    }


    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        // Without this, the long-lived LocalWorkspace.Current would keep a reference to this page
        // and keep reloading it after it has left the screen.
        LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
        LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
        // Vm.Cancel runs only after both handlers are detached, so no new reload is queued from
        // the workspace events after it.
        Vm.Cancel();
    }


    private void Workspace_PathChanged(object? sender, EventArgs e)
    {
        // Workspace events may arrive off the UI thread, so the work is queued on the page's
        // dispatcher. If TryEnqueue returns false, the reload is simply skipped. The reload runs
        // before UpdateSyncAction because that method reads the refreshed Vm.Item.
        _ = DispatcherQueue.TryEnqueue(async () =>
        {
            await Vm.ReloadAsync();
            UpdateSyncAction();
        });
    }


    private void Actions_Opening(object? sender, object e)
    {
        // The flags are recalculated each time the menu opens, so they always reflect whether a
        // case is currently loaded without separate tracking.
        bool enabled = Vm.HasItem;
        EditAction.IsEnabled = enabled;
        AssignAction.IsEnabled = enabled;
        OpenFolderAction.IsEnabled = enabled;
        DeleteAction.IsEnabled = enabled;
    }


    private async void Assign_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Item == null) return;
        // The target kind "case" plus the case guid and title identify what the assignment is
        // attached to.
        await AssignmentDialogs.CreateFromTargetAsync(
            XamlRoot,
            "case",
            Vm.Item.Guid,
            Vm.Item.DisplayTitle);
    }


    private async void AssignStage_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedStage == null) return;
        // The same dialog is used for a stage, with the target kind "case_stage" and the selected
        // stage's guid.
        await AssignmentDialogs.CreateFromTargetAsync(
            XamlRoot,
            "case_stage",
            Vm.SelectedStage.Guid,
            Vm.SelectedStage.DisplayTitle);
    }


    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (XamlRoot == null || Vm.Item == null) return;
        try
        {
            // Contacts are fetched fresh on every edit, so the dialog's client choices include
            // people added since the page opened.
            IReadOnlyList<Person> people = await LocalPersonService.Current.ListAsync();
            CaseFormResult? edited = await CaseDialogs.ShowEditAsync(
                XamlRoot, Vm.Item, people);
            if (edited == null)
            {
                return;
            }

            // This is read before SaveAsync so the comparison uses the participants as they were
            // when the dialog opened. If there was no client before and none is chosen, both
            // values are null, they compare equal, and nothing more happens. A change that differs
            // only in letter case, such as "ab12" versus "AB12", also counts as unchanged.
            string? previousClient = Vm.Item.Participants
                .FirstOrDefault(item => CaseRoles.IsClient(item.Role))?.PersonGuid;
            await Vm.SaveAsync(edited.Case);
            if (!string.Equals(previousClient, edited.ClientPersonGuid, StringComparison.OrdinalIgnoreCase))
            {
                // The client change is a separate step after the case save. If it throws, the case
                // fields are already stored and only the client change is reported as failed.
                await Vm.SetClientAsync(edited.ClientPersonGuid);
            }
        }
        catch (Exception ex)
        {
            // This catches errors from loading contacts, from the dialog, from the save and from
            // the client change alike.
            await CaseDialogs.TipAsync(XamlRoot, "Не удалось сохранить дело", ex.Message);
        }
    }


    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (XamlRoot == null || Vm.Item == null) return;
        // DefaultButton is Close, so pressing Enter cancels instead of deleting.
        var dialog = new ContentDialog
        {
            Title = "Удалить дело?",
            Content = $"«{Vm.Item.DisplayTitle}» будет скрыто в этой базе. Контакты останутся.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await AppDialogs.ShowAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            await Vm.DeleteAsync();
            // The page navigates back only after a successful delete. If there is no back stack,
            // the page stays on the deleted case.
            if (Frame.CanGoBack) Frame.GoBack();
        }
        catch (Exception ex)
        {
            await CaseDialogs.TipAsync(XamlRoot, "Не удалось удалить дело", ex.Message);
        }
    }


    private async void AddParticipant_Click(object sender, RoutedEventArgs e)
    {
        if (XamlRoot == null || Vm.Item == null) return;
        try
        {
            IReadOnlyList<Person> people = await LocalPersonService.Current.ListAsync();
            CasePerson? participant = await CaseDialogs.ShowAddParticipantAsync(XamlRoot, Vm.Item.Guid, people);
            if (participant == null)
            {
                return;
            }

            await Vm.AddParticipantAsync(participant);
        }
        catch (Exception ex)
        {
            await CaseDialogs.TipAsync(XamlRoot, "Не удалось добавить участника", ex.Message);
        }
    }


    private async void DeleteParticipant_Click(object sender, RoutedEventArgs e)
    {
        if (XamlRoot == null || Vm.SelectedParticipant == null) return;
        var dialog = new ContentDialog
        {
            Title = "Убрать участника?",
            Content = $"«{Vm.SelectedParticipant.DisplayLine}» будет скрыт в этом деле.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await AppDialogs.ShowAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            await Vm.DeleteSelectedParticipantAsync();
        }
        catch (Exception ex)
        {
            await CaseDialogs.TipAsync(XamlRoot, "Не удалось удалить участника", ex.Message);
        }
    }


    private void ProgressBar_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // The selected item's Tag names the section to show. A missing selection or a non-string
        // tag falls back to "events".
        Vm.ProgressSection = sender.SelectedItem?.Tag as string ?? "events";
    }


    private async void AddEvent_Click(object sender, RoutedEventArgs e)
    {
        // Passing null tells EditEventAsync to create a new event rather than edit one.
        await EditEventAsync(null);
    }


    private async void EditEvent_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedEvent != null)
        {
            await EditEventAsync(Vm.SelectedEvent);
        }
    }


    private async void DeleteEvent_Click(object sender, RoutedEventArgs e)
    {
        if (XamlRoot == null || Vm.SelectedEvent == null) return;
        var dialog = new ContentDialog
        {
            Title = "Удалить событие?",
            Content = $"«{Vm.SelectedEvent.DisplayLine}» будет скрыто в этом деле.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await AppDialogs.ShowAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            await Vm.DeleteSelectedEventAsync();
        }
        catch (Exception ex)
        {
            await CaseDialogs.TipAsync(XamlRoot, "Не удалось удалить событие", ex.Message);
        }
    }


    private async void AddStage_Click(object sender, RoutedEventArgs e)
    {
        await EditStageAsync(null);
    }


    private async void EditStage_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedStage != null)
        {
            await EditStageAsync(Vm.SelectedStage);
        }
    }


    private async void DeleteStage_Click(object sender, RoutedEventArgs e)
    {
        if (XamlRoot == null || Vm.SelectedStage == null) return;
        var dialog = new ContentDialog
        {
            Title = "Удалить стадию?",
            Content = $"«{Vm.SelectedStage.DisplayTitle}» будет скрыта в этом деле.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await AppDialogs.ShowAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            await Vm.DeleteSelectedStageAsync();
        }
        catch (Exception ex)
        {
            await CaseDialogs.TipAsync(XamlRoot, "Не удалось удалить стадию", ex.Message);
        }
    }


    /// <summary>
    /// Shared by add and edit: a null existing means the dialog produces a new event for this
    /// case's guid. The error title is chosen by the same null check.
    /// </summary>
    private async Task EditEventAsync(CaseEvent? existing)
    {
        if (XamlRoot == null || Vm.Item == null) return;
        try
        {
            CaseEvent? edited = await CaseDialogs.ShowEventAsync(XamlRoot, Vm.Item.Guid, existing);
            if (edited == null)
            {
                return;
            }

            await Vm.SaveEventAsync(edited);
        }
        catch (Exception ex)
        {
            string title = existing == null ? "Не удалось добавить событие" : "Не удалось сохранить событие";
            await CaseDialogs.TipAsync(XamlRoot, title, ex.Message);
        }
    }


    /// <summary>
    /// Mirrors EditEventAsync for stages: null means add, otherwise edit the given stage.
    /// </summary>
    private async Task EditStageAsync(CaseStage? existing)
    {
        if (XamlRoot == null || Vm.Item == null) return;
        try
        {
            CaseStage? edited = await CaseDialogs.ShowStageAsync(XamlRoot, Vm.Item.Guid, existing);
            if (edited == null)
            {
                return;
            }

            await Vm.SaveStageAsync(edited);
        }
        catch (Exception ex)
        {
            string title = existing == null ? "Не удалось добавить стадию" : "Не удалось сохранить стадию";
            await CaseDialogs.TipAsync(XamlRoot, title, ex.Message);
        }
    }


    private async void AddTask_Click(object sender, RoutedEventArgs e)
    {
        await EditCaseTaskAsync(null);
    }


    private async void EditTask_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedTask != null)
        {
            await EditCaseTaskAsync(Vm.SelectedTask);
        }
    }


    /// <summary>
    /// Clicking a list item opens that task directly, without relying on SelectedTask being set.
    /// </summary>
    private async void CaseTask_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is TaskItem task)
        {
            await EditCaseTaskAsync(task);
        }
    }


    private async void DeleteTask_Click(object sender, RoutedEventArgs e)
    {
        if (XamlRoot == null || Vm.SelectedTask == null) return;
        var dialog = new ContentDialog
        {
            Title = "Удалить задачу?",
            Content = $"«{Vm.SelectedTask.DisplayCaption}» будет скрыта в этой базе.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await AppDialogs.ShowAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            await Vm.DeleteSelectedTaskAsync();
        }
        catch (Exception ex)
        {
            await CaseDialogs.TipAsync(XamlRoot, "Не удалось удалить задачу", ex.Message);
        }
    }


    /// <summary>
    /// All cases and contacts are loaded for the task dialog, which also receives the current case
    /// guid. Whether existing was null decides between AddTaskAsync and UpdateTaskAsync for the
    /// result.
    /// </summary>
    private async Task EditCaseTaskAsync(TaskItem? existing)
    {
        if (XamlRoot == null || Vm.Item == null) return;
        try
        {
            IReadOnlyList<CaseItem> cases = await LocalCaseService.Current.ListAsync();
            IReadOnlyList<Person> people = await LocalPersonService.Current.ListAsync();
            TaskItem? edited = await TaskDialogs.ShowAsync(
                XamlRoot, existing, cases, people, Vm.Item.Guid);
            if (edited == null)
            {
                return;
            }

            if (existing == null)
            {
                await Vm.AddTaskAsync(edited);
            }
            else
            {
                await Vm.UpdateTaskAsync(edited);
            }
        }
        catch (Exception ex)
        {
            string title = existing == null ? "Не удалось создать задачу" : "Не удалось сохранить задачу";
            await CaseDialogs.TipAsync(XamlRoot, title, ex.Message);
        }
    }


    private async void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // A missing case and a blank path both lead to the same explanatory tip.
        var path = Vm.Item?.Path;
        if (string.IsNullOrWhiteSpace(path))
        {
            await CaseDialogs.TipAsync(XamlRoot, "Папка дела", "У этого дела ещё нет локальной папки. Поле path появится, когда будет общий каталог рабочей области.");
            return;
        }

        try
        {
            // A relative path is resolved against the process's current directory before the
            // existence check.
            var fullPath = System.IO.Path.GetFullPath(path);
            if (!Directory.Exists(fullPath))
            {
                await CaseDialogs.TipAsync(XamlRoot, "Папка дела", $"Каталог не найден:\n{fullPath}");
                return;
            }

            // The folder is opened in Explorer only after the directory has been confirmed to
            // exist. The full path is wrapped in quotes so a path containing spaces stays a single
            // argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{fullPath}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            await CaseDialogs.TipAsync(XamlRoot, "Папка дела", ex.Message);
        }
    }


    /// <summary>
    /// Sync text is updated only after the load finishes, because it depends on Vm.Item.
    /// </summary>
    private async Task LoadCaseAsync(string? guid)
    {
        await Vm.LoadAsync(guid);
        UpdateSyncAction();
    }


    private void UpdateSyncAction()
    {
        // When no case is loaded, the menu text is left unchanged.
        if (Vm.Item == null)
        {
            return;
        }
        SyncAction.Text = Vm.Item.DenySync ? "Снова обменивать с Soltedex" : "Не обменивать с Soltedex";
    }


    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Item == null)
        {
            return;
        }
        // deny is the target state, the opposite of the current flag. The dialog title, body and
        // button all follow from it.
        bool deny = !Vm.Item.DenySync;
        var dialog = new ContentDialog
        {
            Title = deny ? "Не обменивать это дело" : "Снова обменивать это дело",
            Content = deny
                ? "Дело останется в этой базе, но не будет уезжать на сервер и не будет приниматься из ленты."
                : "Дело снова попадёт в исходящую очередь и примет правки с сервера.",
            PrimaryButtonText = deny ? "Не обменивать" : "Обменивать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await AppDialogs.ShowAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            // The path and guid are copied into locals at confirmation time, so the background
            // delegate does not read Vm.Item while it runs.
            string path = LocalWorkspace.Current.FilePath;
            string guid = Vm.Item.Guid;
            // A connection is opened for this single call and disposed when the delegate ends.
            // "CASE_DATA" together with the guid tells SetDenySyncAsync which record's flag to
            // write. The token passed in comes from DatabaseWork.
            await DatabaseWork.RunAsync(async token =>
            {
                await using Microsoft.Data.Sqlite.SqliteConnection connection =
                    SoltedexSyncKit.OpenWorkspace(path);
                await SoltedexSyncKit.SetDenySyncAsync(connection, "CASE_DATA", guid, deny, token);
            });
            // The page reloads after the write so Vm.Item.DenySync shows the stored value, and
            // then refreshes the menu text from it.
            await Vm.ReloadAsync();
            UpdateSyncAction();
        }
        catch (Exception ex)
        {
            await CaseDialogs.TipAsync(XamlRoot, "Синхронизация записи", ex.Message);
        }
    }


}
