/*
 * A REST source connection that holds connection properties and a key cache for the lifetime of
 * the connection. TestConnect runs Connect in test mode and always calls Close afterwards. On an
 * exception it returns false with the innermost exception's message. Dispose closes the
 * connection, then clears and drops the cache.
 */
using System;
using LormeNix.Parse;
using LormeNix.Rest.DataContracts;
using LormeNix.Common.Exceptions;
using LormeNix.Common.Factories;
using LormeNix.Common.JSON;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Source;
using LormeNix.Common.Utilities;
using GarvovexView.Qvx.QvxLibrary;

namespace LormeNix.Rest
{
	public class RestConnectorSourceConnection : ISourceConnection
	{
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly ISourceMetadataService sourceMetadataService;

		private object connection;

		public IKeyCache ContinueKeyCache { get; private set; }

		public RestConnectorSourceConnection(IConnectionPropertiesFactory connectionPropertiesFactory, ISourceMetadataService sourceMetadataService, IConnectionProperties connectionProperties)
		{
			this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.sourceMetadataService = sourceMetadataService;
            ConnectionProperties = connectionProperties;
			// The cache is created once per connection, and Dispose sets it to null. It must not
			// be read after Dispose.
			ContinueKeyCache = new KeyCache();
	    }

		public object NativeConnection { get { return connection; } }

		public IConnectionProperties ConnectionProperties { get; private set; }

		public bool IsConnected
		{
			get
			{
				return true;
			}

            private set { }
		}

		public bool TestConnect(EngineCallContext engineCallContext, out string message, out string detailMessage, string connectionName = null, string connectionId = null)
		{
			// The engine call context and the connection name and id are ignored; the overload
			// without them does the work.
			return TestConnect(out message, out detailMessage);
		}

		public bool TestConnect(out string message, out string detailMessage)
		{
			var result = false;
		    message = String.Empty;

			try
			{
				Connect(true);

				result = true;
			}
			catch (Exception e)
			{
				// GetBaseException returns the innermost exception, so a wrapped error reports its
				// root cause.
				message = e.GetBaseException().Message;                
			}
			finally
			{
				 // In finally, so the connection reference is cleared whether the test succeeds or
				 // fails.
				 Close();
			}

			// Never filled; callers always receive null.
			detailMessage = null;
			return result;
		}

		public void Connect()
		{
			Connect(false);
		}

		private void Connect(bool testConnectOnly)
	    {
			(ConnectionProperties as RestConnectionProperties).ToString();
	    }

		public void Close()
		{
			connection=null;
		}

		public void Dispose()
		{
			Close();
			// The cache is cleared before its reference is dropped.
			ContinueKeyCache.Clear();
	        ContinueKeyCache = null;
	    }
	}
}
