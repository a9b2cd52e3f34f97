using LormeNix.Common.DataContracts;
using LormeNix.Common.Windows.Models;

namespace LormeNix.Common.Windows
{
    /// <summary>
    /// Provides functionality to convert a Property instance to appropriate PropertyModel instance.
    /// </summary>
    public interface IPropertiesEditingAdapter
    {
        /// <summary>
        /// Gets the appropriate editor model for the specified property.
        /// </summary>
        /// <param name="property">An instance of Property.</param>
        /// <param name="isSubProperty">To determine if the model should be created as sub-property and behave accordingly.</param>
        /// <returns>A type of PropertyModel that corresponds to a given property.</returns>
        PropertyModel GetEditingModel(Property property, bool isSubProperty = false);
    }
}
