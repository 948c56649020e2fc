#pragma warning disable 1591

namespace EvvaTro.App.EvvaTro_App_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
	{
			private object get_278_MonitoringPage_ChangesCountText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).ChangesCountText;
			}
			private object get_279_MonitoringPage_HearingChangesCountText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).HearingChangesCountText;
			}
			private object get_280_MonitoringPage_TrackedCasesCountText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).TrackedCasesCountText;
			}
			private object get_281_MonitoringPage_NoChangesCountText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).NoChangesCountText;
			}
			private object get_282_MonitoringPage_AllEventsFilterText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).AllEventsFilterText;
			}
			private object get_283_MonitoringPage_ChangesFilterText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).ChangesFilterText;
			}
			private object get_284_MonitoringPage_ErrorsFilterText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).ErrorsFilterText;
			}
			private object get_285_MonitoringPage_ActiveRequestsCountText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).ActiveRequestsCountText;
			}
			private object get_286_MonitoringPage_NextCheckText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).NextCheckText;
			}
			private object get_287_MonitoringPage_LastCheckText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).LastCheckText;
			}
			private object get_288_MonitoringPage_UpdatedText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).UpdatedText;
			}
			private object get_289_MonitoringPage_ErrorCountText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).ErrorCountText;
			}
			private object get_290_MonitoringPage_NoChangeSummaryText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).NoChangeSummaryText;
			}
			private object get_291_MonitoringPage_LastCheckSummaryText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).LastCheckSummaryText;
			}
			private object get_292_MonitoringPage_CanRun(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).CanRun;
			}
			private object get_293_MonitoringPage_CanEditRequests(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).CanEditRequests;
			}
			private object get_294_MonitoringPage_RunActionText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).RunActionText;
			}
			private object get_295_MonitoringPage_RunActionGlyph(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).RunActionGlyph;
			}
			private object get_296_MonitoringPage_RunAllActionText(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).RunAllActionText;
			}
			private object get_297_MonitoringPage_EmptyStateVisibility(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).EmptyStateVisibility;
			}
			private object get_298_MonitoringPage_TimelineVisibility(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).TimelineVisibility;
			}
			private object get_299_MonitoringPage_NoChangeSummaryVisibility(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).NoChangeSummaryVisibility;
			}
			private object get_300_MonitoringPage_RequestsEmptyVisibility(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).RequestsEmptyVisibility;
			}
			private object get_301_MonitoringPage_RequestsListVisibility(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).RequestsListVisibility;
			}
			private object get_302_MonitoringPage_CasesEmptyVisibility(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).CasesEmptyVisibility;
			}
			private object get_303_MonitoringPage_CasesListVisibility(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).CasesListVisibility;
			}
			private object get_304_MonitoringPage_SummarySectionVisibility(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).SummarySectionVisibility;
			}
			private object get_305_MonitoringPage_RequestsSectionVisibility(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).RequestsSectionVisibility;
			}
			private object get_306_MonitoringPage_CasesSectionVisibility(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).CasesSectionVisibility;
			}
			private object get_307_MonitoringPage_SettingsSectionVisibility(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).SettingsSectionVisibility;
			}
			private object get_308_MonitoringPage_ErrorsVisibility(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).ErrorsVisibility;
			}
			private object get_309_MonitoringPage_BusyVisibility(object instance)
			{
				return ((global::EvvaTro.App.Pages.MonitoringPage)instance).BusyVisibility;
			}
			private object get_310_PaymentsPage_Vm(object instance)
			{
				return ((global::EvvaTro.App.Pages.PaymentsPage)instance).Vm;
			}
			private object get_311_PlaceholderPage_TitleText(object instance)
			{
				return ((global::EvvaTro.App.Pages.PlaceholderPage)instance).TitleText;
			}
			private object get_312_PlaceholderPage_SubtitleText(object instance)
			{
				return ((global::EvvaTro.App.Pages.PlaceholderPage)instance).SubtitleText;
			}
			private object get_313_PlaceholderPage_MessageText(object instance)
			{
				return ((global::EvvaTro.App.Pages.PlaceholderPage)instance).MessageText;
			}
			private object get_314_ReceivablesPage_Vm(object instance)
			{
				return ((global::EvvaTro.App.Pages.ReceivablesPage)instance).Vm;
			}
			private object get_315_SearchPage_Vm(object instance)
			{
				return ((global::EvvaTro.App.Pages.SearchPage)instance).Vm;
			}
			private object get_316_SettingsPage_Session(object instance)
			{
				return ((global::EvvaTro.App.Pages.SettingsPage)instance).Session;
			}
			private object get_317_TasksPage_Vm(object instance)
			{
				return ((global::EvvaTro.App.Pages.TasksPage)instance).Vm;
			}
			private object get_318_TemplatesPage_Vm(object instance)
			{
				return ((global::EvvaTro.App.Pages.TemplatesPage)instance).Vm;
			}
			private object get_319_TimePage_Vm(object instance)
			{
				return ((global::EvvaTro.App.Pages.TimePage)instance).Vm;
			}
			private object get_320_TreeViewNode_Children(object instance)
			{
				return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Children;
			}
			private object get_321_TreeViewNode_Content(object instance)
			{
				return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Content;
			}

			private void set_321_TreeViewNode_Content(object instance, object Value)
			{
				((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Content = (object)Value;
			}
			private object get_322_TreeViewNode_Depth(object instance)
			{
				return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Depth;
			}
			private object get_323_TreeViewNode_HasChildren(object instance)
			{
				return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasChildren;
			}
			private object get_324_TreeViewNode_HasUnrealizedChildren(object instance)
			{
				return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasUnrealizedChildren;
			}

			private void set_324_TreeViewNode_HasUnrealizedChildren(object instance, object Value)
			{
				((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasUnrealizedChildren = (bool)Value;
			}
			private object get_325_TreeViewNode_IsExpanded(object instance)
			{
				return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).IsExpanded;
			}

			private void set_325_TreeViewNode_IsExpanded(object instance, object Value)
			{
				((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).IsExpanded = (bool)Value;
			}
			private object get_326_TreeViewNode_Parent(object instance)
			{
				return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Parent;
			}
    }
}

#pragma warning restore 1591
