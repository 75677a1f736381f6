using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Controls;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Tools;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf.MepTools;

public sealed partial class MepToolsControl
{
    /// <summary>
    /// Called once by the shell when the MEP Tools page is first shown: binds the control to the
    /// session and language, starts the FX market service over the local storage root and builds
    /// the page.
    /// </summary>
    public void Initialize(MainViewModel viewModel, LocalizationService localization)
    {
        _vm = viewModel;
        _localization = localization;
        var folder = Path.Combine(AppStorageOptions.CreateDefault().RootFolder, "Tools");
        _exchange = new ExchangeRateService(folder);
        _market = new FxMarketService(_fxHttp, _exchange, folder);
        _market.Changed += MarketStateChanged;
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _content };
        localization.LanguageChanged += (_, _) => Dispatcher.Invoke(() => LanguageChanged(this, EventArgs.Empty));
        Loaded += ControlLoaded;
        SizeChanged += ControlSizeChanged;
        _cards.SizeChanged += CardsSizeChanged;
        PreviewKeyDown += ToolsKeyDown;
        NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
        _fxTimer.Tick += FxTimerTick;
        _fxTimer.Start();
        RefreshAll();
    }

    /// <summary>Stars or unstars a tool card; the page is rebuilt so the star and the Favorites filter follow.</summary>
    private void ToggleFavorite(string toolId)
    {
        if (!_favorites.Remove(toolId)) _favorites.Add(toolId);
        RefreshAll();
    }
}
