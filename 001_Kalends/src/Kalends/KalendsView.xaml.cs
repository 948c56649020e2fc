using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Kalends;

public sealed partial class KalendsView : UserControl
{
    public KalendsView()
    {
        InitializeComponent();
    }

    public static readonly DependencyProperty CultureProperty = DependencyProperty.Register(nameof(Culture), typeof(CultureInfo), typeof(KalendsView), new PropertyMetadata(CultureInfo.CurrentCulture));
    public static readonly DependencyProperty FirstDayOfWeekProperty = DependencyProperty.Register(nameof(FirstDayOfWeek), typeof(DayOfWeek), typeof(KalendsView), new PropertyMetadata(DayOfWeek.Monday));
    public static readonly DependencyProperty StringsProperty = DependencyProperty.Register(nameof(Strings), typeof(KalendsStrings), typeof(KalendsView), new PropertyMetadata(KalendsStrings.Default));
    public static readonly DependencyProperty DateProperty = DependencyProperty.Register(nameof(Date), typeof(DateTime), typeof(KalendsView), new PropertyMetadata(DateTime.Today));
    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(nameof(Mode), typeof(KalendsMode), typeof(KalendsView), new PropertyMetadata(KalendsMode.Week));
    public static readonly DependencyProperty EventsProperty = DependencyProperty.Register(nameof(Events), typeof(IEnumerable<IKalendsEvent>), typeof(KalendsView), new PropertyMetadata(Array.Empty<IKalendsEvent>()));

    public CultureInfo Culture { get => (CultureInfo)GetValue(CultureProperty); set => SetValue(CultureProperty, value); }
    public DayOfWeek FirstDayOfWeek { get => (DayOfWeek)GetValue(FirstDayOfWeekProperty); set => SetValue(FirstDayOfWeekProperty, value); }
    public KalendsStrings Strings { get => (KalendsStrings)GetValue(StringsProperty); set => SetValue(StringsProperty, value); }
    public DateTime Date { get => (DateTime)GetValue(DateProperty); set => SetValue(DateProperty, value); }
    public KalendsMode Mode { get => (KalendsMode)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    public IEnumerable<IKalendsEvent> Events { get => (IEnumerable<IKalendsEvent>)GetValue(EventsProperty); set => SetValue(EventsProperty, value); }

    public event EventHandler<KalendsEventRequestEventArgs>? EditRequested;
    public event EventHandler<KalendsEventRequestEventArgs>? DuplicateRequested;
    public event EventHandler<KalendsTimeChangedEventArgs>? TimeChanged;
    public event EventHandler<KalendsNavigateEventArgs>? NavigateRequested;

    public void Refresh(bool resetScroll)
    {
    }
}
