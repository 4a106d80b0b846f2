/*
 * Represents one patch row in a bindable list and raises PropertyChanged from its setters so bound
 * cells update. IsWarning is computed from PatchName, Path and the shared effect list handed to
 * the constructor through StaticMethod.IsPatchWarning, so the PatchName and Path setters announce
 * IsWarning as well. DisplayColor and CommentCellColor switch colours on the parity of Index.
 * Clone gives a shallow copy that shares the effect list reference and the EffectList list with
 * the original.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SYDALIX.Core.Helper;
using SYDALIX.Framework.Constant;

namespace SYDALIX.Core.ObjectComponent
{
    public class PatchRows : ICloneable, INotifyPropertyChanged    
    {
        #region Fields (9) 
        private int _index;
        private string _patchName;
        private string _comment;
        /// <summary>
        /// Shared effect list, used only for the warning check. It is set once in the constructor
        /// and never replaced.
        /// </summary>
        private readonly List<EffectRows> _effectList;
        private string _path;
        private bool _select;
        /// <summary>
        /// List of effect names behind EffectList. It is separate from _effectList and has no part
        /// in the warning check.
        /// </summary>
        private List<string> _effects;
        private string _displayGroupName;
        private Highlight _highlight;

        #endregion Fields 


        #region Properties (12)

        /// <summary>
        /// Raises "Index" on every assignment, even when the value is unchanged.
        /// </summary>
        public int Index
        {
            get { return _index; }
            set
            {
                _index = value;
                NotifyPropertyChanged("Index");
            }
        }

        public string PatchName
        {
            get { return _patchName; }
            set
            {
                // Every assignment raises both events, even when the name is unchanged, because
                // IsWarning depends on PatchName.
                _patchName = value;
                NotifyPropertyChanged("PatchName");
                NotifyPropertyChanged("IsWarning");
            }
        }

        public string Comment
        {
            get { return _comment; }
            set
            {
                _comment = value;
                NotifyPropertyChanged("Comment");
            }
        }

        public bool IsEmpty
        {
            get
            {
                // A row with a null or empty patch name counts as empty. Such a row also never
                // warns.
                return string.IsNullOrEmpty(PatchName);
            }
        }

        public bool IsCommentEmpty
        {
            get
            {
                return string.IsNullOrEmpty(Comment);
            }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="effectList"></param>
        public PatchRows(List<EffectRows> effectList)
        {
            _effectList = effectList;
            NotifyPropertyChanged("IsWarning");
        }

        #endregion

        #region Methods (3) 

        public bool IsWarning
        {
            get
            {
                // Rows without a patch name never warn. IsWarning is raised when PatchName or Path
                // changes.
                return !string.IsNullOrEmpty(PatchName) && StaticMethod.IsPatchWarning(Path, _effectList);
            }
        }

        public string Path
        {
            get { return _path; }
            set
            {
                // Every assignment raises Path and IsWarning, because the warning check reads the
                // file at this path.
                _path = value;
                NotifyPropertyChanged("Path");
                NotifyPropertyChanged("IsWarning");
            }
        }

        public bool IsSelect
        {
            get { return _select; }
            set
            {
                _select = value;
                NotifyPropertyChanged("IsSelect");
            }
        }

        /// <summary>
        /// Store a copy of Efect List
        /// </summary>
        public List<string> EffectList
        {
            get
            {
                // The getter and setter hand over the list reference itself. Changes made through
                // it by the caller are not announced.
                return _effects;
            }
            set
            {
                _effects = value;
                NotifyPropertyChanged("EffectList");
            }
        }

        public string DisplayGroupName
        {
            get { return _displayGroupName; }
            set
            {
                var oldValue = _displayGroupName;
                _displayGroupName = value;
                // object.Equals treats two nulls as equal, so clearing an already empty group name
                // raises nothing.
                if (!object.Equals(oldValue, value))
                    NotifyPropertyChanged("DisplayGroupName");
            }
        }

        public string CellColor
        {
            get;
            set;
        }

        public string CellLightColor
        {
            get;
            set;
        }
        public string DisplayColor
        {
            get 
            {
                // Even indexes take the light colour. Index 0 gives CellLightColor and Index 3
                // gives CellColor. A negative odd index such as -1 gives a remainder of -1, so it
                // also gets CellColor.
                return (Index % 2 == 0) ? CellLightColor : CellColor;
            }
        }

        public string CommentCellColor
        {
            get 
            {
                // Uses the same parity rule as DisplayColor, but with the fixed light and dark
                // background constants.
                return (Index % 2 == 0) ? TextConst.BGColorLight : TextConst.BGColorDark;
            }
        }

        public Highlight Highlight
        {
            get { return _highlight; }
            set
            {
                var oldValue = _highlight;
                _highlight = value;

                // Raises "Highlight" only when the Highlight type's != operator reports a
                // difference.
                if (oldValue != value)
                    NotifyPropertyChanged("Highlight");
            }
        }
        public string ImageWarning
        {
            get { return @"Resource\warning.png"; }
        }

        #endregion 

        #region ICloneable Members

        public object Clone()
        {
            // This is a shallow copy. The effect list, the EffectList list and the PropertyChanged
            // handlers are all shared with the original.
            return MemberwiseClone();
        }

        #endregion

        #region Implemention

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
