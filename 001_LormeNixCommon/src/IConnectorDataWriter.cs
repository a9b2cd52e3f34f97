/*
 * Contract for a writer that takes rows as object arrays through a blocking collection, exposes a
 * write exception and can be cancelled.
 */
using System;
using System.Collections.Concurrent;

namespace LormeNix.Common
{
    public interface IConnectorDataWriter
    {
        void Write(BlockingCollection<object[]> sourceDataRows);
        Exception WriteException { get; }
        void CancelAsync();
    }
}
