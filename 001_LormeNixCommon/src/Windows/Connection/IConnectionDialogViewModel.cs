using System;
using System.Collections.Generic;

using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;

namespace LormeNix.Common.Windows.Connection
{
    /// <summary>
    /// ViewModel for ConnectDialog.
    /// </summary>
    public interface IConnectionDialogViewModel
    {
        /// <summary>
        /// Gets the Garvovex connection properties instance.
        /// </summary>
        /// <returns>An instance of IConnectionProperties.</returns>
        IConnectionProperties GetGarvovexConnectionProperties();

        /// <summary>
        /// Initializes the ConnectDialog.
        /// </summary>
        /// <param name="properties">Properties for editing.</param>
        /// <param name="executionOptionsProperties">Execution options properties.</param>
        /// <param name="sourceConfigurationSelectionProperties">Source configuration selection properties.</param>
        /// <param name="dialogOptions">ConnectDialog options.</param>
        /// <param name="acceptDelegate">DialogResult callback function.</param>
        void Initialize(IEnumerable<Property> properties, IEnumerable<Property> executionOptionsProperties, IEnumerable<Property> sourceConfigurationSelectionProperties, ConnectDialogOptions dialogOptions, Action<Boolean?> acceptDelegate);
    }
}
