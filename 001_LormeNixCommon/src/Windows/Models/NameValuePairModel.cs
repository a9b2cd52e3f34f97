/*
 * Holds one editable name and value of a key/value list. Each assignment raises a property change
 * through ViewModelBase, so bound views refresh.
 */
namespace LormeNix.Common.Windows.Models
{
    class NameValuePairModel : ViewModelBase
    {
        private string name;
        private string value;

        public NameValuePairModel(
            string name,
            string value )
        {
            this.Name = name;
            this.Value = value;
        }

        /// <summary>
        /// Starts both strings empty; this is the blank row that KeyValuePairPropertyModel inserts.
        /// </summary>
        public NameValuePairModel()
            :this( string.Empty, string.Empty)
        {
        }

        public string Name
        {
            get
            {
                return name;
            }
            // Notifies even when the value is unchanged, and also during construction.
            set
            {
                this.name = value;
                OnPropertyChanged("Name");
            }

        }

        public string Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
                OnPropertyChanged("Value");
            }

        }


    }
}
