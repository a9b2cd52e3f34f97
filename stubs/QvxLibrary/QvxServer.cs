// Stand-in for the host SDK: the connector's server and the connect options.
namespace GarvovexView.Qvx.QvxLibrary
{
    public abstract class QvxServer
    {
        public abstract string CreateConnectionString();

        public abstract QvxConnection CreateConnection();
    }

    /// <summary>
    /// Options of a connect request. The host sends none that the connector reads.
    /// </summary>
    public class QvxConnectOptions
    {
    }
}
