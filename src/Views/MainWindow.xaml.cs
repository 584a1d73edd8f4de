/*
 * Builds the main window's four tiles, lays them out on a canvas and lets one of them fill the
 * screen. Each tile is created once with its index and the shared profile list. Window events then
 * drive three paths: auto-connect after rendering, re-layout on a canvas resize or a layout-mode
 * change, and fullscreen enter or exit on a tile's request. The profile editor changes the same
 * settings object, and afterwards every tile's profile list is refreshed.
 */
using System.Windows;
using System.Windows.Controls;
using TavoliAsztalPro.Controls;
using TavoliAsztalPro.Models;
using TavoliAsztalPro.Services;

namespace TavoliAsztalPro.Views;

/// <summary>
/// Főablak: négy RdpTile egy Canvas-on (alapból 2 × 2 rács), a profilszerkesztő megnyitása,
/// kézi elrendezés és egy tile teljes képernyőre váltása.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Egyszer töltődik be; a profilszerkesztő ezt a példányt szerkeszti helyben.</summary>
    private readonly AppSettings _settings = ProfileService.Load();
    /// <summary>
    /// A tile's position in this list is its index. It decides the grid cell and which auto-connect
    /// profile the tile gets.
    /// </summary>
    private readonly List<RdpTile> _tiles = new();
    /// <summary>
    /// Grows by one on each activation, so the last activated tile gets the highest ZIndex and
    /// draws above the others.
    /// </summary>
    private int _topZIndex;

    private RdpTile? _fullscreenTile;
    private Rect _boundsBeforeFullscreen;
    private WindowState _stateBeforeFullscreen;

    public MainWindow()
    {
        InitializeComponent();
        for (int i = 0; i < 4; i++)
        {
            var tile = new RdpTile { TileIndex = i };
            tile.SetProfiles(_settings.Profiles, null);
            tile.Activated += (s, e) => Panel.SetZIndex(tile, ++_topZIndex);
            tile.FullscreenRequested += (s, e) => ToggleFullscreen(tile);
            _tiles.Add(tile);
            TileCanvas.Children.Add(tile);
        }
        ContentRendered += (s, e) => AutoConnect();
    }

    /// <summary>Az automatikus csatlakozású profilok listasorrendben, tile-onként egy.</summary>
    private void AutoConnect()
    {
        // Example: with 6 profiles of which 5 auto-connect, the first 4 of them go to tiles 0–3
        // and the fifth is dropped.
        var profiles = _settings.Profiles.Where(p => p.AutoConnect).Take(_tiles.Count).ToList();
        for (int i = 0; i < profiles.Count; i++)
        {
            _tiles[i].SetProfiles(_settings.Profiles, profiles[i]);
            _tiles[i].Connect();
        }
    }

    private void ProfilesButton_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the editor closes, so the tiles are refreshed only afterwards,
        // each keeping its current profile.
        new ProfileEditorWindow(_settings) { Owner = this }.ShowDialog();
        foreach (var tile in _tiles)
            tile.SetProfiles(_settings.Profiles, tile.CurrentProfile);
    }

    private void LayoutToggle_Changed(object sender, RoutedEventArgs e)
    {
        foreach (var tile in _tiles)
            tile.IsManualLayout = LayoutToggle.IsChecked == true;
        LayoutTiles();
    }

    private void TileCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutTiles();

    /// <summary>Kézi elrendezésben a tile-ok ott maradnak, ahová a felhasználó tette őket.</summary>
    private void LayoutTiles()
    {
        double w = TileCanvas.ActualWidth, h = TileCanvas.ActualHeight;
        if (_fullscreenTile != null)
            Place(_fullscreenTile, new Rect(0, 0, w, h));
        else if (LayoutToggle.IsChecked != true)
            for (int i = 0; i < _tiles.Count; i++)
                Place(_tiles[i], new Rect(i % 2 * w / 2, i / 2 * h / 2, w / 2, h / 2));
    }

    private static void Place(RdpTile tile, Rect bounds)
    {
        Canvas.SetLeft(tile, bounds.Left);
        Canvas.SetTop(tile, bounds.Top);
        tile.Width = bounds.Width;
        tile.Height = bounds.Height;
    }

    /// <summary>A tile kitölti a képernyőt (keret nélküli, maximalizált ablak), vagy visszaáll.</summary>
    private void ToggleFullscreen(RdpTile tile)
    {
        bool enter = _fullscreenTile == null;
        if (enter)
        {
            // Saved before anything changes, so Place can put the tile back on exit.
            _boundsBeforeFullscreen = new Rect(Canvas.GetLeft(tile), Canvas.GetTop(tile), tile.Width, tile.Height);
            _stateBeforeFullscreen = WindowState;
            _fullscreenTile = tile;
            // Maximalizált ablakon a keret nélküli stílus csak normál állapoton át érvényesül.
            WindowState = WindowState.Normal;
        }
        else
        {
            _fullscreenTile = null;
            Place(tile, _boundsBeforeFullscreen);
        }
        foreach (var other in _tiles.Where(t => t != tile))
            other.Visibility = enter ? Visibility.Collapsed : Visibility.Visible;
        Toolbar.Visibility = enter ? Visibility.Collapsed : Visibility.Visible;
        WindowStyle = enter ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        WindowState = enter ? WindowState.Maximized : _stateBeforeFullscreen;
        // On exit in grid mode, this re-layout overrides the restored bounds; in manual mode they
        // stay.
        LayoutTiles();
    }
}
