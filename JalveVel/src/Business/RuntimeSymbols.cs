/*
 * Wraps one settable set of strings, RunList, which ignores duplicate entries.
 */
using System;
using System.Collections.Generic;

namespace JalveVel.Business
{
    internal class RuntimeSymbols
    {
        public HashSet<String> RunList { get; set; }
    }
}
