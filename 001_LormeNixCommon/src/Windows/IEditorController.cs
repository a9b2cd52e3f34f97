using System.Collections.Generic;

using Unity;

using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;
using LormeNix.Common.Windows.Models;

namespace LormeNix.Common.Windows
{
    /// <summary>
    /// The editor controller used to control the model-connection between the view and the models.
    /// </summary>
    public interface IEditorController
    {
        /// <summary>
        /// Updates models.
        /// </summary>
        /// <param name="propertyModels">Property models to update.</param>
        void UpdatePropertyModels(IEnumerable<PropertyModel> propertyModels);

        /// <summary>
        /// Figures out which property update descriptors should be sent to the view.
        /// </summary>
        /// <param name="propertyModels">An IEnumerable object containing Model instances.</param>
        /// <param name="propertyModel">PropertyModel whose UpdateList is to be worked on.</param>
        /// <param name="changedPropertyModel">Optional PropertyModel that instigated this call.</param>
        /// <returns>List of property updates.</returns>
        List<PropertyUpdateInfo> EvaluatePropertyChange(IEnumerable<PropertyModel> propertyModels, PropertyModel propertyModel, PropertyModel changedPropertyModel = null);

        /// <summary>
        /// Applies the property updates to the model.
        /// </summary>
        /// <param name="propertyUpdateInfoList">Update information list.</param>
        void ApplyPropertyUpdates(List<PropertyUpdateInfo> propertyUpdateInfoList);

        /// <summary>
        /// Execute specified command.
        /// </summary>
        /// <param name="commandId">Command Id.</param>
        /// <param name="parameters">Execution parameters.</param>
        /// <param name="userNotificationInfo">User notification.</param>
        /// <returns>List of Property Update Info.</returns>
        List<PropertyUpdateInfo> ExecuteCommand(string commandId, IExecuteCommandParameters parameters, out IUserNotificationInfo userNotificationInfo);
    }

    /// <summary>
    /// Parameters passed to IEditorController.ExecuteCommand. Properties is the only member, so a
    /// command gets its input only from the current connection string properties and from the
    /// command id it is called with.
    /// </summary>
    public interface IExecuteCommandParameters
    {
        /// <summary>
        /// Gets current connection string properties.
        /// </summary>
        IConnectionProperties Properties { get; }       
    }
}
