/*
 * Wraps photos for display. GroupView turns a PhotoGroup into one PhotoTile per photo, in the
 * group's order, and each tile raises PropertyChanged when its thumbnail is set, so a bound view
 * updates when the thumbnail arrives.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Media.Imaging;
using Reclaim.Core;

namespace Reclaim.Desktop.Views
{
    /// <summary>One photo and its thumbnail.</summary>
    internal sealed class PhotoTile : INotifyPropertyChanged
    {
        private Bitmap? thumb;

        public PhotoTile(PhotoInfo photo) => Photo = photo;

        public PhotoInfo Photo { get; }

        public Bitmap? Thumb
        {
            get => thumb;
            // Raises the event on every set, even when the value is the same bitmap or null.
            set
            {
                thumb = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumb)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>One group of photos with a tile for each photo.</summary>
    internal sealed class GroupView
    {
        public GroupView(PhotoGroup group)
        {
            Group = group;
            Tiles = group.Photos.Select(p => new PhotoTile(p)).ToList();
        }

        public PhotoGroup Group { get; }
        public List<PhotoTile> Tiles { get; }
    }
}
