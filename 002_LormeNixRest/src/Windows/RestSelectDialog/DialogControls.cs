/*
 * Two string constants for dialog controls: one for the autodetect button and one for the response
 * type selector.
 */
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;
using LormeNix.Parse;
using LormeNix.Rest.Services;
using LormeNix.Common;
using LormeNix.Rest.Query;
using System.Security.Cryptography.X509Certificates;
using LormeNix.Parse.Data;
using LormeNix.Rest.Parser;
using System.Security.Cryptography;

namespace LormeNix.Rest.Windows.RestSelectDialog
{
    public static class DialogControls
    {
        #region Static
        /// <summary>
        /// The identifier and the text differ here; any code that matches by string sees
        /// AutodetectButton.
        /// </summary>
        public const string BtDetectResponseType = "AutodetectButton";

        public const string SelResponseType = "responseType";
        #endregion
    }
}
