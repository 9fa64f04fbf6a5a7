namespace QuaveVia
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Runtime.CompilerServices;

    internal interface IPageSequence<T0> : IEntrySource
    {
        /// <summary>
        /// Named GetEnumerator so foreach can bind to it by pattern, yielding a typed page cursor.
        /// </summary>
        IPageCursor<T0> GetEnumerator();
    }
}
