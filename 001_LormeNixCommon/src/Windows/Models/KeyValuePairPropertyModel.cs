namespace LormeNix.Common.Windows.Models
{
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Windows.Input;
	using LormeNix.Common.DataContracts;

	/// <summary>
	/// Provides a method for setting and getting a dictionary of paired display and value strings.
	/// </summary>
	internal class KeyValuePairPropertyModel : PropertyModel
	{
	    #region Constructors and Destructors

	    /// <summary>
	    /// Initializes a new instance of the <see cref="KeyValuePairPropertyModel"/> class.
	    /// </summary>
	    /// <param name="name">The name.</param>
	    /// <param name="keyValuePairs">The key VALUE pairs.</param>
	    public KeyValuePairPropertyModel(
	        string name,
	        string displayName,
	        string description,
	        string groupName,
	        string styleName,
	        List<AttributeConditionMetadata> attributeConditionMetadataList,
	        List<NameValuePair> keyValuePairs,
	        string value = null)
	        : base(
	            name,
	            displayName,
	            description,
	            groupName,
	            styleName,
	            attributeConditionMetadataList,
	            null,
	            0,
	            value
	            )
	    {
	        this.NameValuePairs = new ObservableCollection<NameValuePairModel>();
	        // keyValuePairs must not be null, because Count is read without a check.
	        if (keyValuePairs.Count != 0)
	        {
	            keyValuePairs.ForEach(
	                kvp => this.NameValuePairs.Add(new NameValuePairModel(kvp.Name, kvp.Value)));
	        }
	        else
	        {
	            // This ensures that the user sees a single key/value pair
	            // if the property originally was set to have no key/value pairs.
	            this.NameValuePairs.Add(new NameValuePairModel(string.Empty, string.Empty));
	        }
	    }
		#endregion

		#region Public Properties
        /// <summary>
        /// Always holds at least one pair. The constructor adds an empty one and Remove never drops
        /// the last.
        /// </summary>
        public ObservableCollection<NameValuePairModel> NameValuePairs { get; private set; }

		/// <summary>
		/// Gets the value; it is always empty.
		/// </summary>
		public new string Value
		{
			// This hides rather than overrides the base Value. Code typed as PropertyModel still
			// sees the base value, including the constructor's value argument.
			get
			{
			    return string.Empty;
			}
		    set
		    {
		    }
		}

        /// <summary>
        /// Each read creates a new command. The parameter is the clicked row's model, and the new
        /// empty pair goes right after it: clicking index 0 of 3 inserts at 1, clicking the last
        /// appends. A row not in the list is ignored.
        /// </summary>
        public ICommand Add
        {
            get
            {
                return new DynamicCommand(vm =>
                {
                    var index = NameValuePairs.IndexOf(vm as NameValuePairModel);
                    if (index != -1)
                    {
                        var newIndex = index + 1;
                        var model = new NameValuePairModel();
                        if (newIndex < NameValuePairs.Count)
                        {
                            NameValuePairs.Insert(newIndex, model);
                        }
                        else
                        {
                            NameValuePairs.Add(model);
                        }
                    }
                }, arg => true);
            }
        }

        /// <summary>
        /// The last remaining pair is cleared instead of removed, so the editor always shows one
        /// row.
        /// </summary>
        public ICommand Remove
        {
            get
            {
                return new DynamicCommand(vm =>
                {
                    var model = vm as NameValuePairModel;
                    if (NameValuePairs.Contains(model))
                    {
                        if (NameValuePairs.Count > 1)
                        {
                            NameValuePairs.Remove(model);
                        }
                        else
                        {
                            model.Value = string.Empty;
                            model.Name = string.Empty;
                        }
                    }
                }, arg => true);
            }
        }
		#endregion
	}
}
