/*
 * Error type for TCA failures, optionally wrapping the underlying exception.
 */
using System;

namespace com.Evvavio.TCA {
    public class TCAException : Exception {

        public TCAException (String msg) : base(msg) {}
        public TCAException (String msg, Exception e) : base(msg, e) {}
    }
}
