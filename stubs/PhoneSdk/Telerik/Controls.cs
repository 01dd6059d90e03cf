// Stand-in for Telerik's phone controls (Telerik.Windows.Controls): the list item a command receives, the
// tap arguments, and LiveTileHelper with its tile data over ShellTile.
using System;
using System.Linq;
using Microsoft.Phone.Shell;

namespace Telerik.Windows.Controls
{
    /// <summary>A list box item: Content and DataContext are both the data item it shows.</summary>
    public class RadDataBoundListBoxItem
    {
        public RadDataBoundListBoxItem(object dataItem)
        {
            Content = dataItem;
            DataContext = dataItem;
        }

        public object Content { get; set; }

        public object DataContext { get; set; }
    }

    public class ListBoxItemTapEventArgs : EventArgs
    {
        public ListBoxItemTapEventArgs(RadDataBoundListBoxItem item)
        {
            Item = item;
        }

        public RadDataBoundListBoxItem Item { get; private set; }
    }

    public class RadIconicTileData : IconicTileData
    {
    }

    public class RadExtendedTileData : StandardTileData
    {
        public bool IsTransparencySupported { get; set; }
    }

    public static class LiveTileHelper
    {
        /// <summary>A Windows Phone 8 device: iconic tiles are supported.</summary>
        public static bool AreNewTilesSupported
        {
            get { return true; }
        }

        public static ShellTile GetTile(Uri navigationUri)
        {
            return ShellTile.ActiveTiles.FirstOrDefault(t => t.NavigationUri.OriginalString == navigationUri.OriginalString);
        }

        public static void CreateTile(ShellTileData data, Uri navigationUri, bool supportsWideTile)
        {
            ShellTile.Create(navigationUri, data, supportsWideTile);
        }

        public static void UpdateTile(ShellTile tile, ShellTileData data)
        {
            tile.Update(data);
        }

        public static void UpdateTile(ShellTile tile, ShellTileData data, bool supportsWideTile)
        {
            tile.Update(data);
        }
    }
}
