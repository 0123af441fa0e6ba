/*
 * Holds process-wide settings for finding the client certificate: store name, store location,
 * application URI, common name and thumbprint. They live in one lazily created singleton. Static
 * properties read and write its fields under a shared lock, so each single read sees a whole
 * value, though two separate reads may straddle an update. The setCertificateSource overloads
 * replace the store settings together and then raise ConfigurationChanged outside the lock.
 * Defaults come from the executable's file name and the machine name.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace Fenvovo.ClientAce.OpcCmn
{	
    public sealed class CertificateConfiguration
    {
        // Singleton instance
        private static CertificateConfiguration m_instance = null;
        /// <summary>
        /// lockInstance guards only creation and lockProperties guards the fields; property code
        /// takes lockProperties and then lockInstance inside Instance, and Instance never takes
        /// lockProperties, so the two locks are always taken in the same order.
        /// </summary>
        private static readonly object lockInstance = new object();
        private static readonly object lockProperties = new object();

        public delegate void CertConfChangedHandler();  

        /// <summary>
        /// A public delegate field rather than an event, on the singleton, so it is reached through
        /// Instance; assigning with = replaces every earlier subscriber, while += adds one.
        /// </summary>
        public CertConfChangedHandler ConfigurationChanged = null;

        public static CertificateConfiguration Instance
        {
            get
            {
                // Checking inside the lock keeps two threads from each creating an instance.
                lock (lockInstance)
                {
                    if (m_instance == null)
                    {
                        m_instance = new CertificateConfiguration();
                    }
                    return m_instance;
                }
            }
        }

        private const WinStoreLocation m_defaultCertificateStoreLocation = WinStoreLocation.CurrentUser;

        private string            m_CertificateStoreName;
        private WinStoreLocation  m_CertificateStoreLocation;
        private string            m_ApplicationURI;
        private String            m_CommonName;
        private byte[]            m_ClientCertificateThumbprint;

        //construct an instance of this class with default values
        private CertificateConfiguration()
        {
            // For an executable named Client.exe on machine HOST1, the store name is "Client.exe"
            // and the URI is "urn:HOST1:Client.exe".
            m_CertificateStoreName              = Path.GetFileName(Application.ExecutablePath);
            m_CertificateStoreLocation          = m_defaultCertificateStoreLocation;
            m_ApplicationURI                    = "urn:" + System.Environment.MachineName + ":" + Path.GetFileName(Application.ExecutablePath);
            // Stays null until an overload that takes a thumbprint supplies one.
            m_ClientCertificateThumbprint       = null;
            m_CommonName                        = "";
        }

        public static string CertificateStoreName
        {           
            get
            {
                lock (lockProperties)
                {
                    return Instance.m_CertificateStoreName;
                }
            }                 
        }

        public static WinStoreLocation CertificateStoreLocation
        {      
                 get
                 {
                     lock (lockProperties)
                        {
                           return Instance.m_CertificateStoreLocation;
                        }
                 }
        }

        public static string ApplicationURI
        {

            get
            {
                lock (lockProperties)
                {
                    return Instance.m_ApplicationURI;
                }
            }
        }

        public static string CommonName
        {          
            get
            {
                lock (lockProperties)
                {
                    return Instance.m_CommonName;
                }
            }
            // CommonName is the only writable property, and setting it raises no
            // ConfigurationChanged.
            set
            {
                lock (lockProperties)
                {
                    Instance.m_CommonName = value;
                }
            }
        }

        public static byte[] ClientCertificateThumbprint
        {

            get
            {
               lock (lockProperties)
               {
                  // The stored array reference is returned as is, so the caller shares it with the
                  // configuration, just as the array passed to setCertificateSource is kept
                  // without a copy.
                  return Instance.m_ClientCertificateThumbprint;
               }              
            }
        }

        public static void setCertificateSource(String StoreName , WinStoreLocation StoreLocation , byte[] Thumbprint , string ApplicationURI )
        {          
            // All four fields change under one lock; the notification follows after release, so a
            // subscriber reads these values unless another update intervenes.
            lock (lockProperties)
            {
                Instance.m_CertificateStoreName = StoreName;
                Instance.m_CertificateStoreLocation = StoreLocation;
                Instance.m_ApplicationURI = ApplicationURI;
                Instance.m_ClientCertificateThumbprint = Thumbprint;
            }
            OnConfigurationChanged();
        }

        public static void setCertificateSource(String StoreName, WinStoreLocation StoreLocation, byte[] Thumbprint)
        {
            lock (lockProperties)
            {
                Instance.m_CertificateStoreName = StoreName;
                Instance.m_CertificateStoreLocation = StoreLocation;
                // This overload sets the application URI to an empty string; it does not keep the
                // default URN.
                Instance.m_ApplicationURI = "";
                Instance.m_ClientCertificateThumbprint = Thumbprint;
            }
            OnConfigurationChanged();
        }

        public static void setCertificateSource(String StoreName, WinStoreLocation StoreLocation, String ApplicationURI)
        {
            lock (lockProperties)
            {
                Instance.m_CertificateStoreName = StoreName;
                Instance.m_CertificateStoreLocation = StoreLocation;
                Instance.m_ApplicationURI = ApplicationURI;
                // This overload clears any earlier thumbprint to null.
                Instance.m_ClientCertificateThumbprint = null;
            }
            OnConfigurationChanged();
        }

        private static void OnConfigurationChanged()
        {
            // Subscribers run on the caller's thread after the lock is released, so they can read
            // the properties without deadlocking. The field is read once, so another thread that
            // clears it in between cannot make this call fail.
            CertConfChangedHandler configurationChanged = Instance.ConfigurationChanged;
            if (configurationChanged != null)
            {
                configurationChanged();
            }
        }


	}
}
