/*
 * Declares an exception type that adds nothing to Exception, handing each constructor's arguments
 * to its base.
 */
using System;

namespace EvmeVia.Hardware
{
    public class E0171104Exception : Exception
    {
        public E0171104Exception() { }
        public E0171104Exception(string message) : base(message) { }
        public E0171104Exception(string message, Exception inner) : base(message, inner) { }
    }
}
