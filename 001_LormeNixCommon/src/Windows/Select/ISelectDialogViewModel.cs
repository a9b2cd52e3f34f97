using System;

using LormeNix.Common.Metadata;

namespace LormeNix.Common.Windows.Select
{
    /// <summary>
    /// ViewModel for SelectDialog.
    /// </summary>
    public interface ISelectDialogViewModel
    {
        /// <summary>
        /// Gets the query string to be used in execution.
        /// </summary>
        String QueryText { get; }

        /// <summary>
        /// Gets the raw query string for execution.
        /// </summary>
        String RawQueryText { get; }

        /// <summary>
        /// Initializes the SelectDialog.
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <param name="dialogOptions">SelectDialog options.</param>
        /// <param name="acceptDelegate">DialogResult callback function.</param>
        void Initialize(IConnectionProperties connectionProperties, SelectDialogOptions dialogOptions, Action<Boolean?> acceptDelegate);
    }
}
