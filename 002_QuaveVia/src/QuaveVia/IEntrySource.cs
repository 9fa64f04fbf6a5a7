namespace QuaveVia
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Runtime.CompilerServices;

    /// <summary>
    /// Each OpenCursor call returns a cursor the caller must dispose.
    /// </summary>
    internal interface IEntrySource
    {
        IEntryCursor OpenCursor();
    }
}
