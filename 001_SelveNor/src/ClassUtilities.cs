/*
 * Holds process-wide HTTPS setup for the web client stack, plus a thin wrapper that creates policy
 * objects through a supplied factory. EnableCertificateTrust changes global ServicePointManager
 * state, and static flags make each of its two steps run at most once per process, however often
 * it is called.
 */
namespace SelveNor
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;
    using System.Net.Security;

    public class ClassUtilities {
        /// <summary>
        /// Mirror of the SecurityProtocolType flag values, so they can be combined even where the
        /// framework enum lacks a member; values are cast to and from the framework type.
        /// </summary>
        [Flags]
        public enum SecurityProtocolTypePrivate
        {
            // 0x00000030 - see mscorlib.dll where it is defined as a private enumeration
            Ssl3 = 48,

            // 0x000000c0 - see mscorlib.dll where it is defined as a private enumeration
            Tls = 192,

            // 0x00000300 - see mscorlib.dll where it is defined as a private enumeration
            Tls11 = 768,

            // 0x00000c00 - from https://msdn.microsoft.com/en-us/library/system.net.securityprotocoltype(v=vs.110).aspx
            Tls12 = 3072
        }

        private static bool _enabledCertificateTrust = false;
        private static bool _adjustedSecurityProtocols = false;
        private static RemoteCertificateValidationCallback prevCallback;

        public IClassFactory Factory { get; private set; }

        public ClassUtilities(IClassFactory factory)
        {
            this.Factory = factory;
        }

        /// <summary>
        /// Out-parameter form of IClassFactory.CreatePolicy, which lets the compiler infer T from
        /// the variable being assigned.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "0#")]
        public void CreatePolicy<T>(out T value)
        {
            value = this.Factory.CreatePolicy<T>();
        }

        public static void EnableCertificateTrust()
        {
            if (Utils.EnvironmentInfo.AllowInsecureHttps)
            {
                if (_enabledCertificateTrust == false)
                {
                    _enabledCertificateTrust = true;

                    Utils.TraceVerbose(Utils.LocalizeString("Allow insecure HTTPS connections"));
                    ServicePointManager.ServerCertificateValidationCallback =
                        (sender, certificate, chain, sslPolicyErrors) => true;
                }
            }

            // 3072 is (new to .Net 4.5) SecurityProtocolType value for Tls12
            if (_adjustedSecurityProtocols == false)
            {
                _adjustedSecurityProtocols = true;

                // The current protocol set is kept and Tls11 is added. Tls12 is then tried on top;
                // if the runtime rejects that value, the assignment throws and the fallback sets
                // only the current protocols plus Tls11.
                var combinedProtocols =
                        (SecurityProtocolTypePrivate)ServicePointManager.SecurityProtocol
                     | SecurityProtocolTypePrivate.Tls11;

                try
                {
                    // try to use Tls12
                    ServicePointManager.SecurityProtocol =
                        (SecurityProtocolType)
                        (combinedProtocols | SecurityProtocolTypePrivate.Tls12);
                }
                catch
                {
                    try
                    {
                        // otherwise, go for <= Tls11
                        ServicePointManager.SecurityProtocol =
                            (SecurityProtocolType)combinedProtocols;
                    }
                    catch (Exception e)
                    {
                        // The failure is traced, not thrown, so startup proceeds with whatever
                        // protocols were already in effect.
                        System.Diagnostics.Trace.TraceError("Unable to adjust ServicePointManager.SecurityProtocol to use Tls11 and Tls12: " + e.Message);
                    }
                }

                // Logs the resulting protocol set, which shows which of the two assignments
                // succeeded.
                System.Diagnostics.Trace.TraceInformation(
                        "ServicePointManager.SecurityProtocol is {0}",
                        ServicePointManager.SecurityProtocol);
            }
        }
    }
}
