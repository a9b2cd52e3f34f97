using System.Diagnostics;

namespace LormeNix.Common.Utilities
{
    public static class DebugHelper
    {
        public static bool Enabled = false;

        #region Methods

        public static void Assert(bool isTrue, string message = null, string detailMessage = null, params object[] args)
        {
            Debug.Assert(isTrue, message ?? "", detailMessage ?? "");
        }

        public static void Launch()
        {
#if DEBUG
            if (!Debugger.IsAttached)
                Debugger.Launch();
#endif
        }

        public static void Break()
        {
#if DEBUG
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
#endif
        }
        #endregion
    }
}
