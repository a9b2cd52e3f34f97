using Unity;
using Unity.Resolution;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Source;

namespace LormeNix.Rest
{
    public class RestSourceConnectionFactory : ISourceConnectionFactory
    {
        private readonly IUnityContainer _container;

        public RestSourceConnectionFactory(IUnityContainer container)
        {
            _container = container;
        }

        public ISourceConnection Create(IConnectionProperties connectionProperties)
        {
            // Unity matches a ParameterOverride by constructor parameter name, so the connection's
            // constructor must name its parameter exactly "connectionProperties".
            var param = new ParameterOverride("connectionProperties", connectionProperties);
            // Each call resolves a new connection carrying the given settings.
            return _container.Resolve<ISourceConnection>(param);
        }
    }
}
