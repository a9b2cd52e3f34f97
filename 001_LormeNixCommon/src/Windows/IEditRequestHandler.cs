/*
 * Contract for handling the host's edit-connect and edit-select requests, each returning a
 * QvxResult, an output string and an error message through out parameters, plus settable
 * select-command options.
 */
using GarvovexView.Qvx.QvxLibrary;

namespace LormeNix.Common.Windows
{
    public interface IEditRequestHandler
    {
        bool DisableSelectCommand { get; set; }
        string CustomCommandCaption { get; set; }
        bool HaveStarField { get; set; }

        void HandleEditConnect(string parentWindow, out QvxResult result, out string outputString, out string errorMessage);

        void HandleEditSelect(string parentWindow, string connectionString, out QvxResult result, out string outputString, out string errorMessage);
    }
}
