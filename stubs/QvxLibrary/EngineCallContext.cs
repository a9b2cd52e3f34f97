// Stand-in for the host SDK: the context of an engine call, used in log entries.
namespace GarvovexView.Qvx.QvxLibrary
{
    public class EngineCallContext
    {
        /// <summary>
        /// The context of a call that did not come from the engine; it is the only one there is here.
        /// </summary>
        public static readonly EngineCallContext UnavailableEngineCallContext = new EngineCallContext();

        private EngineCallContext()
        {
        }

        public string GetLogInfoSummary()
        {
            return "EngineCallContext=Unavailable";
        }
    }
}
