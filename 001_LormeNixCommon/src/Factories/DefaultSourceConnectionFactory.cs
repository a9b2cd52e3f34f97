namespace LormeNix.Common.Factories
{
    using Unity;
    using Unity.Resolution;
    using LormeNix.Common.Metadata;
    using LormeNix.Common.Source;

    /// <summary>
    /// Provides the default source connection factory.
    /// </summary>
    public class DefaultSourceConnectionFactory : ISourceConnectionFactory
    {
        private readonly IUnityContainer container;

        public DefaultSourceConnectionFactory(IUnityContainer container)
        {
            this.container = container;
        }
        #region Public Methods and Operators

        /// <summary>
        /// Creates an <see cref="ISourceConnection"/> for the specified <paramref name="connectionProperties"/>.
        /// </summary>
        /// <param name="connectionProperties">The connection info.</param>
        /// <returns>The <see cref="ISourceConnection"/> </returns>
        public ISourceConnection Create(IConnectionProperties connectionProperties)
        {
            // The override is matched by parameter name. The implementation registered for
            // ISourceConnection must have a constructor parameter named "connectionProperties", or
            // the value is not passed.
            var resolverOverride = new ParameterOverride("connectionProperties", connectionProperties);
            return container.Resolve<ISourceConnection>(resolverOverride);
        }

        #endregion
    }
}
