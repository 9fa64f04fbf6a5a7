/*
 * Holds one record's values as public mutable fields with no logic of its own: twenty-three
 * integer counters and eight strings, one of them a serial number.
 */
namespace QuaveVia
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Runtime.CompilerServices;

    /// <summary>
    /// A new instance starts with every counter at zero and every string null until other code
    /// assigns them.
    /// </summary>
    internal sealed class RecordState
    {
        public int Counter01;

        public int Counter02;

        public int Counter03;

        public int Counter04;

        public int Counter05;

        public int Counter06;

        public int Counter07;

        public int Counter08;

        public int Counter09;

        public int Counter10;

        public int Counter11;

        public int Counter12;

        public int Counter13;

        public int Counter14;

        public int Counter15;

        public int Counter16;

        public int Counter17;

        public int Counter18;

        public int Counter19;

        public int Counter20;

        public int Counter21;

        public int Counter22;

        public int Counter23;

        public string Text01;

        public string Text02;

        public string Text03;

        /// <summary>
        /// Nothing here checks its format or whether it is unique.
        /// </summary>
        public string SerialNumber;

        public string Text05;

        public string Text06;

        public string Text07;

        public string Text08;
    }
}
