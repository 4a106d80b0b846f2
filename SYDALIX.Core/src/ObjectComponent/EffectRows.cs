/*
 * Holds one effect's row data for a bound list and raises PropertyChanged so bound cells refresh.
 * Setting Color works out the title, category, alternate category and favourite-star colour
 * strings once and caches them in fields, which the read-only colour properties then return. The
 * IsFavorite, IsRemove and IsDownloaded setters announce their own name and also the computed
 * property that reads them (StarColor or ImageReload), because computed getters raise no events of
 * their own. ColumnCellPair offers comparable column values for sorting.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using SYDALIX.Framework.Constant;

namespace SYDALIX.Core.ObjectComponent
{
    public class EffectRows : INotifyPropertyChanged
    {
        #region Fields (8) 

        /// <summary>
        /// Backing fields for the notifying properties; the colour strings below are filled only by
        /// the Color setter.
        /// </summary>
        private int _use;
        private Color _color;
        private string _colorStr;
        private bool _favorite;
        private bool _remove;
        private bool _downloaded;
        private string _categoryColor;
        private string _altCategoryColor;

        /// <summary>
        /// Star colours. _starColorOn keeps this default only while Configuration.SingleColorStar
        /// is set or Color has not been assigned; otherwise the Color setter replaces it.
        /// </summary>
        private string _starColorOff = ColorTranslator.ToHtml(Color.DimGray); // "#696969";
        private string _starColorOn = ColorTranslator.ToHtml(Color.Yellow); // "#FFFF00";

        #endregion Fields 


        #region Constructors (2)

        public EffectRows()
        {
        }

        /// <summary>
        /// Assigning Color.Transparent at the end runs the Color setter, because a new instance
        /// starts with default(Color), which is unequal to Transparent. That fills the cached
        /// colour strings. With the parameterless constructor they stay null until Color is set.
        /// </summary>
        public EffectRows(string category, string effectName, string comment)
        {
            this.category = category;
            Use = 0;
            EffectName = effectName;
            this.comment = comment;
            id = 1;
            Color = Color.Transparent;
        }

        #endregion Constructors 


        #region Properties (9) 

        public string category { get; set; }

        public string logo { get; set; }

        public string EffectName { get; set; }

        public string comment { get; set; }

        public string filename { get; set; }

        /// <summary>
        /// Raises "Use" only when the value actually changes.
        /// </summary>
        public int Use
        {
            get { return _use; }
            set
            {
                int oldValue = _use;
                _use = value;

                if (oldValue != value)
                    NotifyPropertyChanged("Use");
            }
        }

        public uint id { get; set; }

        public BitmapImage ImageEffect { get; set; }

        public Color Color
        {
            get { return _color; }
            set
            {
                var oldValue = _color;
                _color = value;

                // Equal colours skip the whole block, so the cached strings are recomputed only on
                // a real change.
                if (oldValue != value)
                {
                    _colorStr = ColorTranslator.ToHtml(_color);
                    
                    // The category colour is the row colour darkened by 0.1. The alternate colour
                    // is darkened a little further from that, so alternating category cells differ
                    // only slightly.
                    var darkColor = ControlPaint.Dark(Color, 0.1f);
                    _categoryColor = ColorTranslator.ToHtml(darkColor);
                    _altCategoryColor = ColorTranslator.ToHtml(ControlPaint.Dark(darkColor, 0.005f));

                    // Unless a single star colour is configured, a favourite's star uses a
                    // lightened shade of the row colour.
                    if (!Configuration.SingleColorStar)
                        _starColorOn = ColorTranslator.ToHtml(ControlPaint.Light(_color, 1.2f));

                    NotifyPropertyChanged("Color");
                }
            }
        }

        public bool IsFavorite
        {
            get { return _favorite; }
            set
            {
                var oldValue = _favorite;
                _favorite = value;

                if (oldValue != value)
                {
                    // StarColor is worked out from IsFavorite, so it is announced together with
                    // it.
                    NotifyPropertyChanged("IsFavorite");
                    NotifyPropertyChanged("StarColor");
                }
            }
        }

        public bool IsRemove
        {
            get { return _remove; }
            set
            {
                var oldValue = _remove;
                _remove = value;

                if (oldValue != value)
                {
                    // ImageReload depends on both IsRemove and IsDownloaded, so each of those
                    // setters announces it.
                    NotifyPropertyChanged("IsRemove");
                    NotifyPropertyChanged("ImageReload");
                }
            }
        }

        public bool IsDownloaded
        {
            get { return _downloaded; }
            set
            {
                var oldValue = _downloaded;
                _downloaded = value;

                if (oldValue != value)
                {
                    NotifyPropertyChanged("IsDownloaded");
                    NotifyPropertyChanged("ImageReload");
                }
            }
        }

        public string version { get; set; }

        #endregion Properties 

        #region Methods

        public bool IsEmpty
        {
            get
            {
                // A row without an effect name counts as empty. CategoryColor and AltCategoryColor
                // then fall back to the standard backgrounds.
                return string.IsNullOrEmpty(EffectName);
            }
        }

        public string ImageReload
        {
            get
            {
                // Both flags must be true to get the refresh image. For example, IsRemove true
                // with IsDownloaded false gives none-image.png.
                return (IsRemove && IsDownloaded) 
                            ? @"Resource\refresh.png" 
                            : @"Resource\none-image.png";
            }
        }

        public bool Iscompatible { get; set; }

        public string CommentCellColor
        {
            get { return TextConst.BGColorLight; }
        }

        public string AltCommentCellColor
        {
            get { return TextConst.BGColorDark; }
        }
        public string CategoryColor
        {
            get { return IsEmpty ? TextConst.BGColorLight : _categoryColor; }
        }

        public string AltCategoryColor
        {
            get { return IsEmpty ? TextConst.BGColorDark : _altCategoryColor; }
        }

        public string TitleColor
        {
            get { return _colorStr; }
        }

        public string StarColor
        {
            get
            {
                return IsFavorite ? _starColorOn : _starColorOff;
            }
        }

        #endregion


        public void SetImageFavorites()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every caller in this class passes the name explicitly, including the names of computed
        /// properties.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Sorting Helper

        /// <summary>
        /// returns a list of pair: columns name/value
        /// </summary>
        public System.Collections.Generic.Dictionary<string, IComparable> ColumnCellPair 
        { 
            get
            {
                // A new dictionary is built on each read, so callers never share or change the
                // row's state through it.
                var cells = new System.Collections.Generic.Dictionary<string, IComparable>();
                cells.Add("id", id);
                cells.Add("EffectName", EffectName);
                cells.Add("Use", Use);
                // A favourite stores false, and false sorts before true, so favourites come first
                // in an ascending sort.
                cells.Add("StarColor", !_favorite); // for string comparison, favorites give NOT true
                return cells;
            }
        }

        #endregion

    }
}
