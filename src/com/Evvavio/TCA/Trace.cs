using System;

namespace com.Evvavio.TCA {

    /// <summary>
    /// Client side trace sink; statements are discarded
    /// </summary>
    public class Trace {

        /// <summary>
        /// Both overloads do nothing, so trace text never reaches any output on the client.
        /// </summary>
        public static void WriteLine (String msg) {
        }

        public static void WriteLine (String msg, String cat) {
        }
    }
}
