namespace QuaveVia
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Runtime.CompilerServices;

    internal interface IResettable
    {
        /// <summary>
        /// Returns the object to its starting position.
        /// </summary>
        void Reset();
    }
}
