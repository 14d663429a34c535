/*
 * Holds shared UI sizing values that views bind to, and every setter raises a change notification
 * through BindableBase. A lazily created shared SizeManager owns one FontSizeManager and one
 * DialogManager. All font sizes derive from a single base value: setting Normal recomputes the
 * eight derived sizes in one pass, and each of them notifies on its own. DialogManager only stores
 * a default dialog width and height, which callers scale, as the test-script dialog does at 90%.
 */
using SQLServer2MongoDb.Base;

namespace SQLServer2MongoDb.Styles
{

    public class SizeManager : BindableBase
    {
        /// <summary>
        /// Backing field for Instance; it stays null until Instance is first read.
        /// </summary>
        private static SizeManager _instance;
        private FontSizeManager _fontSize;
        public FontSizeManager FontSize
        {
            get { return this._fontSize; }
            set
            {
                this._fontSize = value;
                this.OnPropertyChanged("FontSize");
            }
        }

        private DialogManager _dialog;
        public DialogManager Dialog
        {
            get { return this._dialog; }
            set
            {
                this._dialog = value;
                this.OnPropertyChanged("Dialog");
            }
        }

        /// <summary>
        /// Each new manager starts with font sizes derived from Normal 13 and a dialog size of 850
        /// by 540. The constructor is public, so instances other than Instance can exist.
        /// </summary>
        public SizeManager()
        {
            this.FontSize = new FontSizeManager();
            this.Dialog = new DialogManager();
        }

        /// <summary>
        /// Builds the shared manager on the first read and returns that same object afterwards,
        /// with no locking around the null check.
        /// </summary>
        public static SizeManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SizeManager();
                }
                return _instance;
            }
        }
    }

    public class FontSizeManager : BindableBase
    {
        /// <summary>
        /// The base size, 13 until Normal is set.
        /// </summary>
        private double _normal = 13;
        public double Normal
        {
            get { return this._normal; }
            // Setting Normal recalculates all derived sizes from the value just set.
            set
            {
                this._normal = value;
                this.OnPropertyChanged("Normal");
                this.UpdateFontSize();
            }
        }

        private double _large;
        /// <summary>
        /// Derived sizes have public setters, so a value set here lasts only until Normal is next
        /// set, when UpdateFontSize overwrites it.
        /// </summary>
        public double Large
        {
            get { return this._large; }
            set
            {
                this._large = value;
                this.OnPropertyChanged("Large");
            }
        }

        private double _small;
        public double Small
        {
            get { return this._small; }
            set
            {
                this._small = value;
                this.OnPropertyChanged("Small");
            }
        }

        private double _h1;
        public double H1
        {
            get { return this._h1; }
            set
            {
                this._h1 = value;
                this.OnPropertyChanged("H1");
            }
        }

        private double _h2;
        public double H2
        {
            get { return this._h2; }
            set
            {
                this._h2 = value;
                this.OnPropertyChanged("H2");
            }
        }

        private double _h3;
        public double H3
        {
            get { return this._h3; }
            set
            {
                this._h3 = value;
                this.OnPropertyChanged("H3");
            }
        }

        private double _h4;
        public double H4
        {
            get { return this._h4; }
            set
            {
                this._h4 = value;
                this.OnPropertyChanged("H4");
            }
        }

        private double _h5;
        public double H5
        {
            get { return this._h5; }
            set
            {
                this._h5 = value;
                this.OnPropertyChanged("H5");
            }
        }

        private double _h6;
        public double H6
        {
            get { return this._h6; }
            set
            {
                this._h6 = value;
                this.OnPropertyChanged("H6");
            }
        }

        /// <summary>
        /// Derived fields start at 0, so running the derivation once here fills them from the
        /// default Normal of 13 before any binding reads them.
        /// </summary>
        public FontSizeManager()
        {
            this.UpdateFontSize();
        }

        /// <summary>
        /// Sizes are derived from Normal. For the default 13, Large is 26, Small 7.8, H1 23.4, H2
        /// 20.8, H3 18.2, H4 14.3, H5 11.7 and H6 9.1.
        /// </summary>
        private void UpdateFontSize()
        {
            // Each assignment goes through its property setter, so every derived size raises its
            // own notification. Normal is only read here, so the Normal setter's call into this
            // method cannot recurse.
            this.Large = this.Normal * 2;
            this.Small = this.Normal * 0.6;
            this.H1 = this.Normal * 1.8;
            this.H2 = this.Normal * 1.6;
            this.H3 = this.Normal * 1.4;
            this.H4 = this.Normal * 1.1;
            this.H5 = this.Normal * 0.9;
            this.H6 = this.Normal * 0.7;
        }
    }

    public class DialogManager : BindableBase
    {
        /// <summary>
        /// Default dialog size; scaled by 0.9 it gives 765 by 486.
        /// </summary>
        private double _width = 850;
        private double _height = 540;
        public double Width
        {
            get { return this._width; }
            set
            {
                this._width = value;
                this.OnPropertyChanged("Width");
            }
        }

        public double Height
        {
            get { return this._height; }
            set
            {
                this._height = value;
                this.OnPropertyChanged("Height");
            }
        }
    }
}
