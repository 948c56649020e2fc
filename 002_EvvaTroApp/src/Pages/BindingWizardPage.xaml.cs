/*
 * Runs an account binding wizard page. The view model holds the stage, busy flag, steps and
 * notices, and the page turns them into Visibility properties for compiled bindings. Click
 * handlers copy the password into the view model, await a scan, apply or resume call, then refresh
 * bindings, while navigation prefills server and login from the shared sync coordinator and
 * switches to the resume stage when it reports one is needed.
 */
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages;

/// <summary>
/// Мастер привязки учётной записи Soltedex к локальной базе.
/// </summary>
public sealed partial class BindingWizardPage : Microsoft.UI.Xaml.Controls.Page
{
    public BindingWizardViewModel Vm { get; } = new();

    public BindingWizardPage()
    {
        InitializeComponent();
        DataContext = Vm;
        // Any view model property change re-evaluates every compiled binding, because the computed
        // page properties below raise no change events of their own.
        Vm.PropertyChanged += (_, _) => Bindings.Update();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var credentials = SyncCoordinator.Current.Credentials;
        // Blank stored values are skipped, so the view model keeps what it already holds.
        if (!string.IsNullOrWhiteSpace(credentials.Server))
        {
            Vm.Server = credentials.Server;
        }
        if (!string.IsNullOrWhiteSpace(credentials.Login))
        {
            Vm.Login = credentials.Login;
        }
        if (SyncCoordinator.Current.NeedsResume)
        {
            Vm.Stage = BindingWizardViewModel.StageKind.Resume;
        }
        Bindings.Update();
    }

    public Visibility ShowIntro => Visible(Vm.Stage == BindingWizardViewModel.StageKind.Intro);
    public Visibility ShowProgress => Visible(Vm.IsBusy);
    public Visibility ShowApplyingHint => Visible(Vm.Stage == BindingWizardViewModel.StageKind.Applying);
    public Visibility ShowDecisions => Visible(Vm.Stage == BindingWizardViewModel.StageKind.Decisions);
    public Visibility ShowResume => Visible(Vm.Stage == BindingWizardViewModel.StageKind.Resume);
    public Visibility ShowResult => Visible(Vm.Stage is BindingWizardViewModel.StageKind.Done or BindingWizardViewModel.StageKind.Failed);
    /// <summary>
    /// Steps stay hidden on the intro and decisions stages even when the list is not empty.
    /// </summary>
    public Visibility ShowSteps => Visible(Vm.Steps.Count > 0 && Vm.Stage != BindingWizardViewModel.StageKind.Decisions && Vm.Stage != BindingWizardViewModel.StageKind.Intro);
    public Visibility ShowOtherAuthors => Visible(!string.IsNullOrWhiteSpace(Vm.OtherAuthorsNotice));
    /// <summary>
    /// Retry is offered only after a failure while the coordinator reports no binding.
    /// </summary>
    public Visibility ShowRetry => Visible(Vm.Stage == BindingWizardViewModel.StageKind.Failed && !SyncCoordinator.Current.IsBound);
    public bool CanClose => !Vm.IsBusy;

    /// <summary>
    /// Показывается, когда нужно подтвердить, что локальный автор и
    /// пользователь Soltedex — один и тот же человек.
    /// </summary>
    public Visibility IdentityCheckVisibility => Visible(Vm.NeedsIdentityConfirmation);

    public string IdentityLabel =>
        $"Подтверждаю: «{Vm.LocalAuthorName}» и пользователь Soltedex «{Vm.AccountName}» — это я";

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        // The password is copied from the box right before each operation.
        Vm.Password = PasswordBox.Password;
        await Vm.ScanAsync();
        Bindings.Update();
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        Vm.Password = PasswordBox.Password;
        await Vm.ApplyAsync();
        // The box is cleared only on Done or Resume, so after any other outcome the typed password
        // stays for another attempt.
        if (Vm.Stage is BindingWizardViewModel.StageKind.Done or BindingWizardViewModel.StageKind.Resume)
        {
            PasswordBox.Password = "";
        }
        Bindings.Update();
    }

    private async void Resume_Click(object sender, RoutedEventArgs e)
    {
        await Vm.ResumeAsync();
        Bindings.Update();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // While the coordinator blocks navigation the click does nothing; otherwise the password
        // is wiped from both places before the settings page opens.
        if (SyncCoordinator.Current.BlocksNavigation)
        {
            return;
        }
        Vm.Password = "";
        PasswordBox.Password = "";
        MainWindow.Instance?.OpenSettings("data");
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        SyncCoordinator.Current.Cancel();
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Only the stage and result text are reset; the steps list is left as it is.
        Vm.Stage = BindingWizardViewModel.StageKind.Intro;
        Vm.ResultText = "";
        Bindings.Update();
    }

    private static Visibility Visible(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
}
