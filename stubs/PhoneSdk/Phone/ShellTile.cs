// Stand-in for Microsoft.Phone.Shell.ShellTile and its tile data: the start screen's tiles of this app,
// the application tile first (NavigationUri "/"), pinned tiles kept while the program runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Phone.Shell
{
    public abstract class ShellTileData
    {
        public string Title { get; set; }

        public int? Count { get; set; }

        internal ShellTileData Copy()
        {
            return (ShellTileData)MemberwiseClone();
        }

        /// <summary>An update changes only what it sets, as on the phone.</summary>
        internal virtual void MergeFrom(ShellTileData update)
        {
            Title = update.Title ?? Title;
            Count = update.Count ?? Count;
        }
    }

    public class StandardTileData : ShellTileData
    {
        public Uri BackgroundImage { get; set; }

        internal override void MergeFrom(ShellTileData update)
        {
            base.MergeFrom(update);
            var standard = update as StandardTileData;
            if (standard != null)
                BackgroundImage = standard.BackgroundImage ?? BackgroundImage;
        }
    }

    public class IconicTileData : ShellTileData
    {
        public Uri IconImage { get; set; }

        public Uri SmallIconImage { get; set; }

        internal override void MergeFrom(ShellTileData update)
        {
            base.MergeFrom(update);
            var iconic = update as IconicTileData;
            if (iconic != null)
            {
                IconImage = iconic.IconImage ?? IconImage;
                SmallIconImage = iconic.SmallIconImage ?? SmallIconImage;
            }
        }
    }

    public sealed class ShellTile
    {
        private static readonly object sync = new object();
        private static readonly List<ShellTile> tiles = new List<ShellTile>
        {
            new ShellTile(new Uri("/", UriKind.Relative), new StandardTileData())
        };

        private ShellTile(Uri navigationUri, ShellTileData data)
        {
            NavigationUri = navigationUri;
            Data = data;
        }

        /// <summary>The application tile first, then the pinned ones in the order they were created.</summary>
        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { lock (sync) return tiles.ToList(); }
        }

        public Uri NavigationUri { get; private set; }

        /// <summary>What the tile shows now (for the host to print).</summary>
        public ShellTileData Data { get; private set; }

        /// <summary>
        /// supportsWideTile is ignored here, and creating a tile doesn't take the user to the start
        /// screen and deactivate the app, as it does on the phone.
        /// </summary>
        public static void Create(Uri navigationUri, ShellTileData initialData, bool supportsWideTile)
        {
            lock (sync)
            {
                if (tiles.Any(t => t.NavigationUri.OriginalString == navigationUri.OriginalString))
                    throw new InvalidOperationException("Tiles can only be created with a unique NavigationUri.");
                tiles.Add(new ShellTile(navigationUri, initialData.Copy()));
            }
        }

        public void Update(ShellTileData data)
        {
            lock (sync)
                Data.MergeFrom(data);
        }

        public void Delete()
        {
            lock (sync)
            {
                if (tiles.IndexOf(this) == 0)
                    throw new InvalidOperationException("The application tile cannot be deleted.");
                tiles.Remove(this);
            }
        }
    }
}
