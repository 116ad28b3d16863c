/*
 * Holds one torrent row built by CategoryEntry.ParseTorrents and exposes its data and derived
 * values to WPF bindings. The seed and leech setters keep users equal to their sum. FontSize grows
 * with users relative to the parent category's RatingFilter. The public Visible_* flags are plain
 * fields, turned into Visibility values by the properties below. None of the derived properties
 * raise PropertyChanged themselves.
 */
using System;
using System.ComponentModel;

namespace tor2
{
    public class TorrentEntry : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until FontSize caches a value; public, so it can be reset. ParentCategory must be
        /// set before FontSize is read, which ParseTorrents always does.
        /// </summary>
        public Nullable<Double> _FontSize = null;        
        public CategoryEntry ParentCategory = null;

        /// <summary>
        /// With RatingFilter 0 it returns 12 without caching, so a later non-zero filter still
        /// applies. With users 40 and filter 10, k is 4 and the size is 12 + 4·ln 4 ≈ 17.5. Any row
        /// with users at or below the filter gets 12.
        /// </summary>
        public Double FontSize
        {
            get
            {
                if (!_FontSize.HasValue)
                    if (ParentCategory.RatingFilter == 0)
                        return 12;
                    else
                    {
                        Double k = (Double)users / ParentCategory.RatingFilter;
                        _FontSize = 12 + (users > ParentCategory.RatingFilter ? 4 * Math.Log(k) : 0);
                    }

                return _FontSize.Value;
            }
            set { _FontSize = value; } 
        }

        public DateTime date { get; set; }
        public String url { get; set; }
        public String magnet { get; set; }
        public String detals { get; set; }
        public String name { get; set; }
        public String size { get; set; }

        private Int32 _seeds;
        public Int32 seeds
        {
            get { return _seeds; }
            set
            {
                _seeds = value;
                // Both setters recompute users, so the order in which seeds and leeches are set
                // does not matter.
                users = _seeds + _leeches;
            }
        }

        private Int32 _leeches;
        public Int32 leeches
        {
            get { return _leeches; }

            set
            {
                _leeches = value;
                users = _seeds + _leeches;
            }
        }

        public Int32 users { get; private set; }

        /// <summary>
        /// Plain fields with no change notification; the Visibility properties read them when a
        /// binding asks.
        /// </summary>
        public bool Visible_PassNameFilter;
        public bool Visible_Protected;
        public bool Visible_New;
        public bool Visible_PassUrlFilter;
        public bool Visible_PassRatingFilter;


        public System.Windows.Visibility newVisibility
        {
            get
            {
                // Uses Hidden, keeping the space, while the paired Fav and BlokUrl properties
                // below use Collapsed and are complementary, so exactly one of each pair shows.
                if (!Visible_New)
                    return System.Windows.Visibility.Hidden;
                return System.Windows.Visibility.Visible;
            }
        }

        public String userStr 
        { 
            get { return seeds.ToString() + "/" + leeches.ToString(); } 
        }

        public Double speed
        {
            // The +1 avoids dividing by zero: 10 seeds with 0 leeches gives 10, and 10 with 4
            // gives 2.
            get { return (Double)seeds / (leeches + 1); }
        }

        public System.Windows.Visibility FavFill
        {
            get
            {
                if (!Visible_Protected)
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        public System.Windows.Visibility FavEmpty
        {
            get
            {
                if (Visible_Protected)
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        public System.Windows.Visibility BlokUrlShow
        {
            get
            {
                if (!Visible_PassUrlFilter)
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        public System.Windows.Visibility BlokUrlHide
        {
            get
            {
                if (Visible_PassUrlFilter)
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        public System.Windows.Visibility DownloadUrl
        {
            get
            {
                // Equal when neither the torrent nor the match group matched, because url then
                // falls back to the magnet value.
                if (url == magnet)
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        public System.Windows.Visibility DownloadMagnet
        {
            get
            {
                // ParseTorrents stores "" when the magnet group did not match.
                if (magnet == "")
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

    }
}
