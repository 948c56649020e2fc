using System.Linq;

namespace EvvaTro.App.Pages
{
    public sealed partial class CasesPage : global::Microsoft.UI.Xaml.Controls.Page
    {

        private string _pendingHint;

        public EvvaTro.App.ViewModels.CasesViewModel Vm { get; } = new EvvaTro.App.ViewModels.CasesViewModel();

        public CasesPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _pendingHint = e.Parameter as string;
            _ = LoadAndApplyAsync();
        }

        private async global::System.Threading.Tasks.Task LoadAndApplyAsync()
        {
            await Vm.LoadAsync();
            if (!string.IsNullOrWhiteSpace(_pendingHint))
            {
                Vm.ApplyDashboardHint(_pendingHint);
                _pendingHint = null;
            }
        }

        private void Page_Loaded(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            EvvaTro.Core.Workspace.LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
            EvvaTro.Core.Workspace.LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
            EvvaTro.Core.Monitoring.LocalCourtMonitoringService.Current.StateChanged += Monitoring_StateChanged;
            Vm.RefreshMonitoring();
        }

        private void Page_Unloaded(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            EvvaTro.Core.Workspace.LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
            EvvaTro.Core.Workspace.LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
            EvvaTro.Core.Monitoring.LocalCourtMonitoringService.Current.StateChanged -= Monitoring_StateChanged;
            Vm.Cancel();
        }

        private void Workspace_PathChanged(object sender, global::System.EventArgs e)
        {
            DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());
        }

        private void Monitoring_StateChanged(object sender, global::System.EventArgs e)
        {
            DispatcherQueue.TryEnqueue(Vm.RefreshMonitoring);
        }

        private void FilterToggle_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            Vm.Filter.IsPresented = CasesFilterToggle.IsChecked == true;
        }

        private void Search_TextChanged(
            global::Microsoft.UI.Xaml.Controls.AutoSuggestBox sender,
            global::Microsoft.UI.Xaml.Controls.AutoSuggestBoxTextChangedEventArgs args)
        {
            Vm.SearchText = sender.Text ?? "";
        }

        private void CasesList_ItemClick(object sender, global::Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
        {
            if (e.ClickedItem is EvvaTro.App.ViewModels.CaseListRow row)
            {
                Frame.Navigate(typeof(EvvaTro.App.Pages.CaseDetailPage), row.Guid);
            }
        }

        private async void New_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (XamlRoot is null)
            {
                return;
            }
            try
            {
                var people = await EvvaTro.Core.Contacts.LocalPersonService.Current.ListAsync();
                var draft = await CaseDialogs.ShowCreateAsync(XamlRoot, people);
                if (draft is null)
                {
                    return;
                }
                EvvaTro.Core.Cases.CasePerson client = null;
                if (!string.IsNullOrWhiteSpace(draft.ClientPersonGuid))
                {
                    var person = people.FirstOrDefault(item => string.Equals(item.Guid, draft.ClientPersonGuid, global::System.StringComparison.OrdinalIgnoreCase));
                    client = new EvvaTro.Core.Cases.CasePerson
                    {
                        CaseGuid = draft.Case.Guid,
                        PersonGuid = draft.ClientPersonGuid,
                        Role = "Клиент",
                        PersonName = person?.DisplayName ?? "",
                        AvatarUrl = person?.AvatarUrl
                    };
                }
                var item = await Vm.CreateAsync(draft.Case, client);
                Frame.Navigate(typeof(EvvaTro.App.Pages.CaseDetailPage), item.Guid);
            }
            catch (global::System.Exception ex)
            {
                await CaseDialogs.TipAsync(XamlRoot, "Не удалось создать дело", ex.Message);
            }
        }
    }
}
