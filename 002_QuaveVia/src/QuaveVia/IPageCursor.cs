namespace QuaveVia
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Runtime.CompilerServices;

    /// <summary>
    /// A page cursor can step, return a typed current page, be disposed and be rewound through
    /// Reset.
    /// </summary>
    internal interface IPageCursor<T0> : IEntryCursor, IResettable
    {
        /// <summary>
        /// The new GetCurrent hides the object-returning one from IEntryCursor, so implementers
        /// must supply both.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        new T0 GetCurrent();
    }
}
