/*
 * Shows the contact list with a detail pane and builds the create and edit dialog in code, all on
 * top of ContactsViewModel. The navigation parameter is either the create-own-card route or a
 * contact guid. Both are held in fields until Page_Loaded has finished the first load, then
 * applied. Workspace path and data events reload the view model on the UI thread while the page is
 * loaded, and Unloaded removes them. List selection and Vm.Selected are kept in step by
 * SelectionChanged, with _syncingSelection stopping the handler from reacting to its own changes.
 */
using System.ComponentModel;
using System.Linq;
using EvvaTro.App.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages;

public sealed partial class ContactsPage : Page
{
    /// <summary>
    /// Navigating with exactly this string opens the own-card dialog; any other string parameter is
    /// treated as a contact guid to select.
    /// </summary>
    public const string CreateOwnContactRoute = "create-own-contact";

    /// <summary>
    /// Guid from navigation that still has to be selected; ApplyPendingSelection clears it, so each
    /// guid is applied once.
    /// </summary>
    private string? _pendingGuid;
    /// <summary>
    /// Consumed and reset by whichever of OnNavigatedTo or Page_Loaded runs once the list is
    /// loaded, so the dialog opens only once per request.
    /// </summary>
    private bool _pendingCreateOwnContact;
    /// <summary>
    /// True from the end of the first load in Page_Loaded until Unloaded; before that,
    /// OnNavigatedTo only stores its pending work.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set while this page writes Vm.Selected or the list selection itself, so the SelectionChanged
    /// that this raises returns at once instead of re-syncing.
    /// </summary>
    private bool _syncingSelection;

    /// <summary>
    /// Когда автор не выбран, основная кнопка создаёт свою карточку, а не контакт.
    /// </summary>
    public string NewContactLabel(bool hasActor) =>
        hasActor ? "Новый контакт" : "Создать свою карточку";

    public ViewModels.ContactsViewModel Vm { get; } = new();
    public AppSession Session { get; } = AppSession.Current;

    public ContactsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Example: parameter "create-own-contact" sets the flag and leaves no guid; "abc" gives guid
    /// "abc"; a null or non-string parameter clears both.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        _pendingCreateOwnContact =
            e.Parameter is string route && route == CreateOwnContactRoute;
        _pendingGuid = _pendingCreateOwnContact ? null : e.Parameter as string;

        if (!_loaded)
            return;

        ApplyPendingSelection();
        if (_pendingCreateOwnContact)
        {
            _pendingCreateOwnContact = false;
            // OnNavigatedTo cannot await, so the dialog is queued on the dispatcher to open after
            // navigation completes.
            DispatcherQueue.TryEnqueue(async () => await EditAsync(null, selectAsActor: true));
        }
    }

    /// <summary>
    /// These static helpers feed the detail pane from the possibly null selection: null yields a
    /// prompt, "?" or a dash, and most fields fall back to a dash only on null.
    /// </summary>
    public static bool HasSelection(Core.Contacts.Person? person) => person is not null;

    public static string SelectedName(Core.Contacts.Person? person) =>
        person?.DisplayName ?? "Выберите контакт";

    public static string SelectedAvatarName(Core.Contacts.Person? person) =>
        person?.DisplayName ?? "?";

    public static string? SelectedAvatarUrl(Core.Contacts.Person? person) =>
        person?.AvatarUrl;

    /// <summary>
    /// FullName, CountryName and BirthPlace also show a dash when blank or whitespace, unlike the
    /// fields that only check null.
    /// </summary>
    public static string SelectedFullName(Core.Contacts.Person? person) =>
        string.IsNullOrWhiteSpace(person?.FullName) ? "—" : person!.FullName;

    public static string SelectedKind(Core.Contacts.Person? person) =>
        person?.KindLabel ?? "—";

    public static string SelectedPhone(Core.Contacts.Person? person) =>
        person?.PrimaryPhone ?? "—";

    public static string SelectedEmail(Core.Contacts.Person? person) =>
        person?.PrimaryEmail ?? "—";

    public static string SelectedInn(Core.Contacts.Person? person) =>
        person?.Inn ?? "—";

    public static string SelectedOgrn(Core.Contacts.Person? person) =>
        person?.Ogrn ?? "—";

    public static string SelectedCountry(Core.Contacts.Person? person) =>
        string.IsNullOrWhiteSpace(person?.CountryName) ? "—" : person!.CountryName!;

    public static string SelectedOpf(Core.Contacts.Person? person) =>
        person?.OpfLabel ?? "—";

    public static string SelectedBirth(Core.Contacts.Person? person) =>
        person?.BirthLabel ?? "—";

    public static string SelectedBirthPlace(Core.Contacts.Person? person) =>
        string.IsNullOrWhiteSpace(person?.BirthPlace) ? "—" : person!.BirthPlace!;

    public static string SelectedNotes(Core.Contacts.Person? person) =>
        person?.Notes ?? "—";

    /// <summary>
    /// With no selection both the natural-person and organization sections collapse.
    /// </summary>
    public static Visibility PhysVisibility(Core.Contacts.Person? person) =>
        person?.Type == Core.Contacts.PersonType.Natural ? Visibility.Visible : Visibility.Collapsed;

    public static Visibility JurVisibility(Core.Contacts.Person? person) =>
        person?.Type == Core.Contacts.PersonType.Organization ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// IsChecked is nullable; only a definite true shows the filter panel.
    /// </summary>
    private void FilterToggle_Click(object sender, RoutedEventArgs e) =>
        Vm.Filter.IsPresented = ContactsFilterToggle.IsChecked == true;

    /// <summary>
    /// The workspace handlers are attached before loading so a change during the load still
    /// triggers a reload. _loaded is set only after LoadAsync, so pending selection runs against a
    /// filled list.
    /// </summary>
    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        Core.Workspace.LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
        Core.Workspace.LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
        await Vm.LoadAsync();
        _loaded = true;
        ApplyPendingSelection();
        if (_pendingCreateOwnContact)
        {
            _pendingCreateOwnContact = false;
            await EditAsync(null, selectAsActor: true);
        }
    }

    /// <summary>
    /// Selection may land later than SelectByGuid returns, so the local handler waits on
    /// PropertyChanged and scrolls once Selected matches the guid. It then detaches itself.
    /// </summary>
    private void ApplyPendingSelection()
    {
        if (string.IsNullOrWhiteSpace(_pendingGuid))
            return;

        var guid = _pendingGuid!;
        _pendingGuid = null;

        void ScrollIfReady(object? sender, PropertyChangedEventArgs e)
        {
            // A null property name means all properties changed, so it counts as a possible
            // selection change.
            if (e.PropertyName is not (nameof(Vm.Selected) or nameof(Vm.Items) or null))
                return;
            var target = Vm.Selected;
            // Guids are compared ignoring case.
            if (target is null || !string.Equals(target.Guid, guid, StringComparison.OrdinalIgnoreCase))
                return;
            Vm.PropertyChanged -= ScrollIfReady;
            ContactsList.ScrollIntoView(target);
        }

        // Subscribing before SelectByGuid ensures a change raised during the call is not missed.
        Vm.PropertyChanged += ScrollIfReady;
        Vm.SelectByGuid(guid);
        if (Vm.Selected is { } immediately &&
            string.Equals(immediately.Guid, guid, StringComparison.OrdinalIgnoreCase))
        {
            // If the selection was already in place, no further event may come, so the handler is
            // run directly to scroll.
            ScrollIfReady(Vm, new PropertyChangedEventArgs(nameof(Vm.Selected)));
        }
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        // After unload a later navigation only stores its parameter until the next Loaded.
        _loaded = false;
        Core.Workspace.LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
        Core.Workspace.LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
        Vm.Cancel();
    }

    /// <summary>
    /// Both workspace events share this handler; the reload is queued on the page dispatcher so
    /// LoadAsync runs on the UI thread.
    /// </summary>
    private void Workspace_PathChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());

    private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // A null box text becomes an empty search string.
        Vm.SearchText = sender.Text ?? "";
    }

    /// <summary>
    /// Three cases: the list holds a current item, so it becomes Vm.Selected; the list is empty, so
    /// Vm.Selected is pushed back into it; or the list holds an item not in Items, so the list is
    /// cleared.
    /// </summary>
    private void ContactsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSelection)
            return;

        // Визуальное выделение строки иногда опережает обновление Selected.
        // Считаем источником правды выделение списка, чтобы карточка не пропускала контакт.
        if (ContactsList.SelectedItem is Core.Contacts.Person selected &&
            Vm.Items.Contains(selected))
        {
            _syncingSelection = true;
            try { Vm.Selected = selected; }
            finally { _syncingSelection = false; }
            return;
        }

        if (ContactsList.SelectedItem is null)
        {
            // Vm.Selected is restored to the list only if it is still among the items, for example
            // after a refresh cleared the list selection.
            if (Vm.Selected is { } fallback &&
                Vm.Items.Contains(fallback))
            {
                _syncingSelection = true;
                try { ContactsList.SelectedItem = fallback; }
                finally { _syncingSelection = false; }
            }
            return;
        }

        // Список отстал от выбранного лица: явно убираем выделение интерфейса.
        _syncingSelection = true;
        try { ContactsList.SelectedIndex = -1; }
        finally { _syncingSelection = false; }
    }

    /// <summary>
    /// Without a chosen author, the main button makes the user's own card instead of a plain
    /// contact.
    /// </summary>
    private async void New_Click(object sender, RoutedEventArgs e) =>
        await EditAsync(null, selectAsActor: !AppSession.Current.HasActor);

    /// <summary>
    /// Editing requires an author; without one the user gets a hint and nothing opens.
    /// </summary>
    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (!AppSession.Current.HasActor)
        {
            await TipAsync("Автор не выбран", "Сначала выберите свою карточку в настройках.");
            return;
        }

        if (Vm.Selected is { } person)
            await EditAsync(person);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!AppSession.Current.HasActor)
        {
            await TipAsync("Автор не выбран", "Сначала выберите свою карточку в настройках.");
            return;
        }

        // XamlRoot is needed to host the dialog, so an unattached page does nothing.
        if (Vm.Selected is null || XamlRoot is null)
            return;

        var dialog = new ContentDialog
        {
            Title = "Удалить контакт?",
            Content = $"«{Vm.Selected.DisplayName}» будет скрыт в этой базе. Связанные записи дел позже останутся целыми.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
        };
        dialog.XamlRoot = XamlRoot;

        // The default button is Close, so pressing Enter cancels rather than deletes.
        if (await AppDialogs.ShowAsync(dialog) != ContentDialogResult.Primary)
            return;

        try
        {
            // This handler is async void, so failures are shown as a tip rather than rethrown.
            await Vm.DeleteAsync(Vm.Selected);
        }
        catch (Exception ex)
        {
            await TipAsync("Не удалось удалить контакт", ex.Message);
        }
    }

    /// <summary>
    /// Both panels are always built and Sync only toggles their visibility, so values typed in the
    /// hidden panel are still saved. Validation or write errors cancel the close and show their
    /// message inside the dialog.
    /// </summary>
    private async Task EditAsync(Core.Contacts.Person? existing, bool selectAsActor = false)
    {
        if (XamlRoot is null)
            return;

        var typeBox = new ComboBox
        {
            Header = "Тип",
            MinWidth = 280,
            ItemsSource = new[] { "Физ. лицо", "Юр. лицо" },
            SelectedIndex = existing?.Type == Core.Contacts.PersonType.Organization ? 1 : 0,
        };

        var lastName = Field("Фамилия", existing?.LastName);
        var firstName = Field("Имя", existing?.FirstName);
        var secondName = Field("Отчество", existing?.SecondName);
        var birth = DateField("Дата рождения", existing?.BirthDate);
        var birthPlace = Field("Место рождения", existing?.BirthPlace);

        // Organizations without a public name show the full name so the field is not empty when
        // editing.
        var publicName = Field("Наименование", existing?.PublicName ?? existing?.FullName);
        var opfBox = OpfBox(existing?.OpfCode, existing?.FullName ?? existing?.PublicName);
        var country = Field("Страна", existing?.CountryName ?? "Россия");

        var phone = Field("Телефон", existing?.PrimaryPhone);
        var email = Field("Email", existing?.PrimaryEmail);
        var inn = Field("ИНН", existing?.Inn);
        var ogrn = Field("ОГРН", existing?.Ogrn);
        var notes = new TextBox
        {
            Header = "Заметки",
            Text = existing?.Notes ?? "",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72,
        };

        var physPanel = new StackPanel { Spacing = 12 };
        physPanel.Children.Add(lastName);
        physPanel.Children.Add(firstName);
        physPanel.Children.Add(secondName);
        physPanel.Children.Add(birth);
        physPanel.Children.Add(birthPlace);

        var jurPanel = new StackPanel { Spacing = 12 };
        jurPanel.Children.Add(opfBox);
        jurPanel.Children.Add(publicName);
        jurPanel.Children.Add(country);
        jurPanel.Children.Add(ogrn);

        // Called once right away so the first view matches the initial type, then on every type
        // change.
        void Sync()
        {
            var juridical = typeBox.SelectedIndex == 1;
            physPanel.Visibility = juridical ? Visibility.Collapsed : Visibility.Visible;
            jurPanel.Visibility = juridical ? Visibility.Visible : Visibility.Collapsed;
        }
        typeBox.SelectionChanged += (_, _) => Sync();
        Sync();

        var errorText = new TextBlock
        {
            Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed,
        };

        // When creating the own card the type box is left out, so the type stays at index 0, a
        // natural person.
        var formHost = new StackPanel { Spacing = 12, MinWidth = 420 };
        // Тип объекта фиксирован при создании своей карточки:
        // автор может отредактировать данные, но панель не меняет физ./юр. лицо.
        if (!selectAsActor)
            formHost.Children.Add(typeBox);
        formHost.Children.Add(physPanel);
        formHost.Children.Add(jurPanel);
        formHost.Children.Add(phone);
        formHost.Children.Add(email);
        formHost.Children.Add(inn);
        formHost.Children.Add(notes);
        formHost.Children.Add(errorText);

        var dialog = new ContentDialog
        {
            Title = selectAsActor ? "Создать свою карточку" : existing == null ? "Новый контакт" : "Изменить контакт",
            Content = new ScrollViewer { Content = formHost, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = selectAsActor ? "Создать и выбрать" : existing == null ? "Добавить" : "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open until the async save finishes; it is completed in
            // finally on every path.
            var deferral = args.GetDeferral();
            errorText.Visibility = Visibility.Collapsed;
            try
            {
                var juridical = typeBox.SelectedIndex == 1;
                // Edits go to a copy, so the list's instance is only replaced through SaveAsync
                // after a successful write.
                var p = existing == null ? new Core.Contacts.Person() : Clone(existing);
                p.Type = juridical ? Core.Contacts.PersonType.Organization : Core.Contacts.PersonType.Natural;
                p.LastName = lastName.Text;
                p.FirstName = firstName.Text;
                p.SecondName = secondName.Text;
                p.PublicName = publicName.Text;
                p.OpfCode = (opfBox.SelectedItem as Core.Contacts.OpfOption)?.Code;
                // Blank country input falls back to the same default as the form.
                p.CountryName = string.IsNullOrWhiteSpace(country.Text) ? "Россия" : country.Text.Trim();
                p.BirthDate = ToDateOnly(birth);
                p.BirthPlace = birthPlace.Text;
                p.Inn = inn.Text;
                p.Ogrn = ogrn.Text;
                p.Notes = notes.Text;
                // Phone and email are written through the channel editor into the copied lists,
                // updating their primary entry.
                Core.Contacts.ContactChannelEditor.UpdatePrimary(p.Phones, phone.Text);
                Core.Contacts.ContactChannelEditor.UpdatePrimary(p.Emails, email.Text);
                if (selectAsActor)
                    await Vm.CreateOwnAsync(p);
                else if (existing == null)
                    await Vm.CreateAsync(p);
                else
                    await Vm.SaveAsync(p);
            }
            catch (Core.Contacts.PersonWriteException ex)
            {
                // Setting Cancel keeps the dialog open so the user can correct the form.
                args.Cancel = true;
                errorText.Text = ex.Message;
                errorText.Visibility = Visibility.Visible;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                args.Cancel = true;
                errorText.Text = ex.Message;
                errorText.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Unexpected errors get a prefix; known write and IO errors show their message as
                // is.
                args.Cancel = true;
                errorText.Text = "Не удалось сохранить контакт: " + ex.Message;
                errorText.Visibility = Visibility.Visible;
            }
            finally
            {
                deferral.Complete();
            }
        };

        await AppDialogs.ShowAsync(dialog);
    }

    /// <summary>
    /// Channels are copied into new ContactChannel objects, so UpdatePrimary on the copy leaves the
    /// original lists unchanged if saving fails.
    /// </summary>
    private static Core.Contacts.Person Clone(Core.Contacts.Person source) => new()
    {
        Guid = source.Guid,
        Type = source.Type,
        FullName = source.FullName,
        LastName = source.LastName,
        FirstName = source.FirstName,
        SecondName = source.SecondName,
        PublicName = source.PublicName,
        OpfCode = source.OpfCode,
        CountryName = source.CountryName,
        Inn = source.Inn,
        Ogrn = source.Ogrn,
        BirthDate = source.BirthDate,
        BirthPlace = source.BirthPlace,
        Notes = source.Notes,
        Emails = source.Emails.Select(item => new Core.Contacts.ContactChannel
        {
            Guid = item.Guid,
            Value = item.Value,
            Kind = item.Kind,
            IsPrimary = item.IsPrimary,
            Note = item.Note,
        }).ToList(),
        Phones = source.Phones.Select(item => new Core.Contacts.ContactChannel
        {
            Guid = item.Guid,
            Value = item.Value,
            Kind = item.Kind,
            IsPrimary = item.IsPrimary,
            Note = item.Note,
        }).ToList(),
    };

    /// <summary>
    /// A null value gives an empty text box.
    /// </summary>
    private static TextBox Field(string header, string? value) => new()
    {
        Header = header,
        Text = value ?? "",
    };

    /// <summary>
    /// A code the catalog cannot resolve is added at the top as an option whose code, abbreviation
    /// and name all equal the code, so saving keeps it. Example: code "X" missing from the catalog
    /// shows "X" first and selected; with no code and no match, the first catalog entry is used.
    /// </summary>
    private static ComboBox OpfBox(string? code, string? fullName)
    {
        var options = Core.Contacts.OpfOption.Catalog.ToList();
        var current = Core.Contacts.OpfOption.Resolve(code, fullName);
        if (current == null && !string.IsNullOrWhiteSpace(code))
        {
            current = new Core.Contacts.OpfOption { Code = code, Abbr = code, Name = code };
            options.Insert(0, current);
        }
        // Falls back to the first option when neither code nor full name resolved.
        current ??= options[0];

        var box = new ComboBox
        {
            Header = "Организационная форма",
            MinWidth = 360,
            ItemsSource = options,
            DisplayMemberPath = nameof(Core.Contacts.OpfOption.Label),
            SelectedItem = current,
        };
        return box;
    }

    private static CalendarDatePicker DateField(string header, DateOnly? value)
    {
        var picker = new CalendarDatePicker
        {
            Header = header,
            MinWidth = 360,
        };
        if (value.HasValue)
            picker.Date = new DateTimeOffset(value.Value.ToDateTime(TimeOnly.MinValue));
        return picker;
    }

    private static DateOnly? ToDateOnly(CalendarDatePicker picker) =>
        picker.Date is { } picked ? DateOnly.FromDateTime(picked.LocalDateTime) : null;

    /// <summary>
    /// Shared helper for short messages hosted in this page's XamlRoot.
    /// </summary>
    private Task TipAsync(string title, string message) =>
        AppDialogs.TipAsync(XamlRoot, title, message);
}
