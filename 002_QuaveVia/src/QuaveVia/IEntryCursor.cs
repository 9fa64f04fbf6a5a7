namespace QuaveVia
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Runtime.CompilerServices;

    internal interface IEntryCursor
    {
        /// <summary>
        /// GetCurrent is only meaningful after MoveNext has returned true.
        /// </summary>
        bool MoveNext();
        object GetCurrent();
        void Dispose();
    }
}
