/*
 * Abstract base for a client connection that holds its state and leaves connecting, disconnecting
 * and service lookup to subclasses. The static OpenConnection(dsn) factory builds an HTTP
 * connection and connects it before returning it, while the host/port overload always throws.
 * Service counts and names come from service_names, and are served only while connected is set.
 */
using System;

namespace com.Evvavio.TCA {


    /// <summary>
    /// Encapsulates a TCA client connection
    /// </summary>
    public abstract class TCAConnection {

        /* Category used for client side Trace statements */
        internal const String TRACECAT = "TCA";

        private bool connected;
        private int conhandle;
        internal IProtocol protocol;
        private String[] service_names;
        private String host;
        private int port;
        private int logLevel;
        /// <summary>
        /// Starts empty; TcaHttpService sends it with each call and overwrites it with the first
        /// item of each reply.
        /// </summary>
        private String uniqueId = "";

        public TCAConnection () {
        }

        /// <summary>
        /// Opens a connection to a local TCA server using the specified DSN
        /// </summary>
        public static TCAConnection OpenConnection (String dsn) {
            TCAConnection tcac = new TcaHttpConnection();
            // An exception from Connect propagates, so this never returns a connection whose
            // Connect failed.
            tcac.Connect(dsn);
            return tcac;
        }

        public static TCAConnection OpenConnection (String host, int port) {
            throw(new NotImplementedException("host/port connection not supported for Silverlight apps"));
        }

        public abstract void Connect (String dsn);

        public abstract void Connect (String host, int port);

        public abstract void Disconnect ();

        public virtual int handle () {
            return conhandle;
        }

        public virtual int NumServices () {
            if (!connected) {
                throw (new TCAException("No connection established"));
            }
            return service_names.Length;
        }

        public virtual String ServiceName (int sno) {
            if (!connected) {
                throw (new TCAException("No connection established"));
            }
            // Valid numbers run from 0 to NumServices() - 1.
            if (sno < 0 || sno >= service_names.Length) {
                throw (new TCAException("invalid service number"));
            }
            return service_names[sno];
        }

        public abstract TCAService Service(String svcname);

        public String UniqueId {
            get { return uniqueId; }
            set { this.uniqueId = value; }
        }

        public int LogLevel {
            get { return logLevel; }
            set { logLevel = value; }
        }

        /// <summary>
        /// Shared default text encoding; TCAService copies it into its own static field.
        /// </summary>
        internal static System.Text.Encoding defaultEncoding = System.Text.Encoding.UTF8;
    }
}
