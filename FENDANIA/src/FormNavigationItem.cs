/*
 * Menu entry for one form, identified by a function id and a master id. Favourites are stored as
 * lists of these items, and running one opens that form. Both ids raise change events only when
 * their value actually changes.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace FENDANIA
{
    [XmlInclude(typeof(SavedFormNavigationItem))]
    public class FormNavigationItem : NavigationItem
    {
        private string mFunctionId;
        private string mMasterId;

        /// <summary>
        /// An empty constructor lets items be created blank and filled through their setters.
        /// </summary>
        public FormNavigationItem()
        {
        }

        public string FunctionId
        {
            get
            {
                return mFunctionId;
            }
            set
            {
                if (value != mFunctionId)
                {
                    mFunctionId = value;
                    OnPropertyChanged("FunctionId");
                }
            }
        }

        public string MasterId
        {
            get
            {
                return mMasterId;
            }
            set
            {
                if (value != mMasterId)
                {
                    mMasterId = value;
                    OnPropertyChanged("MasterId");
                }
            }
        }

        public override async Task Execute(MainNavigationPage page)
        {
            // The form page is opened with no parent context, only the function id and master id.
            await page.ShowFormPage(null, FunctionId, MasterId);
        }
    }
}
