/*
 * Base for every side menu entry: a localized name and subtitle that raise change events, and an
 * Execute method that each entry type overrides to act on the main navigation page. The menu
 * groups in MasterNavigationDataContext hold these items and run Execute when an entry is chosen.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.ComponentModel;


namespace FENDANIA
{
    public abstract class NavigationItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Read from the running App's session when each item is constructed, so the session must
        /// exist before any entry is built.
        /// </summary>
        public LocalizationManager Localization = ((App)Xamarin.Forms.Application.Current).QISession.LocalizationManager;

        private string mName;

        private string mSubtitle;

        public NavigationItem()
        {

        }

        public virtual string Name
        {
            get
            {
                return this.mName;
            }
            set
            {
                if (value != this.mName)
                {
                    this.mName = value;
                    this.OnPropertyChanged("Name");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Subtitle
        {
            get
            {
                return mSubtitle;
            }
            set
            {
                if (value != mSubtitle)
                {
                    mSubtitle = value;
                    OnPropertyChanged("Subtitle");
                }
            }
        }
        /// <summary>
        /// Derived items pass the property name explicitly. When the name is left out, the calling
        /// property's name is used.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public abstract Task Execute(MainNavigationPage page);

        /// <summary>
        /// Lets the name serve as the display text wherever no template is given.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
