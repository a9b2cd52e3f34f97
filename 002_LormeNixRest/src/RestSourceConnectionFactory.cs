using Autofac;
using LormeNix.SDK.Common.Factories;
using LormeNix.SDK.Common.Metadata;
using LormeNix.SDK.Common.Source;

namespace LormeNix.Rest
{
    public class RestSourceConnectionFactory : ISourceConnectionFactory
    {
        private readonly IContainer _container;

        public RestSourceConnectionFactory(IContainer container)
        {
            _container = container;
        }

        public ISourceConnection Create(IConnectionProperties connectionProperties)
        {
            // Autofac matches a NamedParameter by constructor parameter name, so the connection's
            // constructor must name its parameter exactly "connectionProperties".
            var param = new NamedParameter("connectionProperties", connectionProperties);
            // Each call resolves a new connection carrying the given settings.
            var conn = _container.Resolve<ISourceConnection>(param);
            return conn;
        }
    }
}
