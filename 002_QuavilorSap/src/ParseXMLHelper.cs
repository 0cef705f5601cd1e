/*
 * Reads service profile definitions from the accessory services XML file. The entry points that
 * take no path locate the file first and cache the result. The lookup tries the app's manifest
 * metadata, then the single XML file in the resource xml folder. Every read checks that the file
 * exists, passes it once through a validating reader against an XSD embedded in the assembly, and
 * then streams it a second time with a plain XmlReader. That second pass extracts either one
 * profile with its transports, channels and features, or the ids of all profiles. Small switch
 * helpers map attribute text onto the library enums and fall back to a default for unknown text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;

using Tizen.Applications;

namespace Quavilor.Sap
{
    internal static class ParseXMLHelper
    {
        /// <summary>
        /// A process-wide cache. It is set once and never reset, so the file location is resolved
        /// only on the first call.
        /// </summary>
        private static string _xmlPath;

        public static ProfileInfo GetProfileInfo(string profileID)
        {
            return GetProfileInfo(GetXmlFilePath(), profileID);
        }

        /// <summary>
        /// Throws FileNotFoundException when the file is missing, and ArgumentException when no
        /// serviceProfile has the requested id.
        /// </summary>
        public static ProfileInfo GetProfileInfo(string xmlPath, string profileID)
        {
            CheckIfFileExists(xmlPath);
            CheckIfFileValid(xmlPath);

            var retObj = new ProfileInfo();
            var transports = new List<TransportTypes>();
            var features = new List<FeatureTypes>();
            var channels = new List<ServiceChannelInfo>();

            // This second read has no validation settings and only extracts values.
            using (var reader = XmlReader.Create(xmlPath))
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        string name = reader.Name;
                        switch (name)
                        {
                            case "serviceProfile":
                                string profileId = reader["id"];
                                if (profileId != null)
                                {
                                    // The id comparison is ordinal and case-sensitive.
                                    if (profileId.Equals(profileID))
                                    {
                                        retObj.ID = profileId;
                                    }
                                    else
                                    {
                                        // Reading the subtree leaves the reader on the end of the
                                        // non-matching profile element, children included, so only
                                        // the matching profile's transport, serviceChannel and
                                        // feature elements reach the cases below, and the next
                                        // Read does not pass over a profile that follows at once.
                                        reader.ReadSubtree().Close();
                                        continue;
                                    }
                                }
                                // Name, role and version are copied only when the attribute is
                                // present; a missing attribute leaves the ProfileInfo default.
                                string serviceName = reader["name"];
                                if (serviceName != null)
                                {
                                    retObj.Name = serviceName;
                                }
                                string serviceRole = reader["role"];
                                if (serviceRole != null)
                                {
                                    retObj.Role = serviceRole;
                                }
                                string version = reader["version"];
                                if (version != null)
                                {
                                    retObj.Version = version;
                                }
                                break;
                            case "transport":
                                string trType = reader["type"];
                                // A transport element without a type attribute is ignored. For
                                // example, "TRANSPORT_WIFI" becomes Tcp.
                                if (trType == null)
                                {
                                    continue;
                                }
                                transports.Add(ConvertTransportTypes(trType));
                                break;
                            case "serviceChannel":
                                // Each serviceChannel element adds a new entry, even when its id
                                // repeats an earlier one. Absent attributes keep their defaults.
                                var info = new ServiceChannelInfo();
                                string chanId = reader["id"];
                                if (chanId != null)
                                {
                                    info.ID = chanId;
                                }
                                string dataRate = reader["dataRate"];
                                if (dataRate != null)
                                {
                                    info.DataRate = ConvertChannelDataRate(dataRate);
                                }
                                string priority = reader["priority"];
                                if (priority != null)
                                {
                                    info.Priority = ConvertChannelPriority(priority);
                                }
                                string reliability = reader["reliability"];
                                if (reliability != null)
                                {
                                    info.Reliability = reliability;
                                }

                                channels.Add(info);
                                break;
                            case "feature":
                                string type = reader["type"];
                                if (type != null)
                                {
                                    features.Add(ConvertFeatureTypes(type));
                                }
                                break;
                            default:
                                // Other elements are ignored, and the reader keeps descending into
                                // their children, so nested profile elements are still found.
                                continue;
                        }
                    }
                }
            }

            // An empty ID means no profile matched. For example, asking for "b" when the file
            // holds only profile "a" throws here.
            if (string.IsNullOrEmpty(retObj.ID))
            {
                throw new ArgumentException($@"The profile with the id: {profileID} does not exist");
            }
            // The lists are attached only at the end, and they are empty when the profile declares
            // no such elements.
            retObj.SupportedTransports = transports;
            retObj.SupportedFeatures = features;
            retObj.ServiceChannels = channels;
            return retObj;
        }

        public static IEnumerable<string> GetProfilesNames()
        {
            return GetProfilesNames(GetXmlFilePath());
        }

        /// <summary>
        /// Returns every serviceProfile id in document order. Duplicates are kept, and profiles
        /// without an id are left out.
        /// </summary>
        public static IEnumerable<string> GetProfilesNames(string xmlPath)
        {
            CheckIfFileExists(xmlPath);
            CheckIfFileValid(xmlPath);

            var profiles = new List<string>();

            using (var reader = XmlReader.Create(xmlPath))
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        string name = reader.Name;
                        if (name == "serviceProfile")
                        {
                            string profileId = reader["id"];
                            if (profileId != null)
                            {
                                profiles.Add(profileId);
                            }
                        }
                    }
                }
            }
            return profiles;
        }

        private static void CheckIfFileExists(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"Specified file doesn't exist");
        }

        /// <summary>
        /// Reads the whole file only for the validation side effects. Because a handler is
        /// attached, XmlReader reports schema problems to the handler instead of throwing, and this
        /// method returns normally.
        /// </summary>
        private static void CheckIfFileValid(string filePath)
        {
            var assembly = typeof(ParseXMLHelper).GetTypeInfo().Assembly;
            using Stream stream = assembly.GetManifestResourceStream("Quavilor.Sap.Quavilor.Sap.accessoryservices.xsd");
            using var schema = XmlReader.Create(stream);

            var settings = new XmlReaderSettings();
            // A null target namespace makes the schema set use the namespace that the XSD
            // declares.
            settings.Schemas.Add(null, schema);
            settings.ValidationType = ValidationType.Schema;
            // With this flag, warnings reach the handler as well as errors.
            settings.ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.ValidationEventHandler += Settings_ValidationEventHandler;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;

            using (var reader = XmlReader.Create(filePath, settings))
            {
                while (reader.Read()) { }
            }
        }

        /// <summary>
        /// Writes errors and warnings to the console; nothing is rethrown.
        /// </summary>
        private static void Settings_ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            if (e.Severity == XmlSeverityType.Error)
            {
                Console.WriteLine($"Validation error: {e.Message})");
            }
            else
            {
                Console.WriteLine($"Validation warning: {e.Message})");
            }
        }

        private static TransportTypes ConvertTransportTypes(string trType)
        {
            switch (trType)
            {
                case "TRANSPORT_BT":
                    return TransportTypes.Bluetooth;
                case "TRANSPORT_BLE":
                    return TransportTypes.BluetoothLe;
                case "TRANSPORT_WIFI":
                    return TransportTypes.Tcp;
                case "TRANSPORT_USB":
                    return TransportTypes.Usb;
                default:
                    // Any unrecognised transport text becomes None.
                    return TransportTypes.None;
            }
        }

        private static FeatureTypes ConvertFeatureTypes(string featureType)
        {
            switch (featureType)
            {
                case "message":
                    return FeatureTypes.Message;
                default:
                    // Anything other than "message", including a misspelling, becomes Socket.
                    return FeatureTypes.Socket;
            }
        }

        private static ChannelPriority ConvertChannelPriority(string priority)
        {
            switch (priority)
            {
                case "low":
                    return ChannelPriority.Low;
                case "medium":
                    return ChannelPriority.Medium;
                default:
                    // Text other than "low" or "medium" becomes High.
                    return ChannelPriority.High;
            }
        }

        private static ChannelDataRate ConvertChannelDataRate(string dataRate)
        {
            switch (dataRate)
            {
                case "low":
                    return ChannelDataRate.Low;
                default:
                    // Text other than "low" becomes High.
                    return ChannelDataRate.High;
            }
        }

        private static string GetXmlFilePath()
        {
            // Manifest metadata is tried before the resources folder. If neither yields a path,
            // FileNotFoundException is thrown and nothing is cached, so the next call tries again.
            if (_xmlPath != null)
                return _xmlPath;

            string path = GetXmlFilePathFromManifest();
            if (path != null)
            {
                _xmlPath = path;
                return _xmlPath;
            }
            
            path = GetXmlFilePathFromResources();
            if (path != null)
            {
                _xmlPath = path;
                return _xmlPath;
            }
            
            throw new FileNotFoundException($"There is no way to obtain asccessory services xml file location");
        }

        internal static string GetXmlFilePathFromManifest()
        {
            foreach (KeyValuePair<string, string> pair in Application.Current.ApplicationInfo.Metadata)
            {
               if (pair.Key.Equals("accessory-services-location"))
               {
                    // The value is resolved against the parent of the app's resource directory.
                    // For example, resource "/app/res/" is trimmed to "/app/res", whose parent is
                    // "/app"; value "/res/xml/s.xml" loses its leading slash, giving
                    // "/app/res/xml/s.xml". Without TrimEnd, GetParent would return "/app/res"
                    // itself. Without TrimStart, Path.Combine would return the rooted value alone.
                    return Path.Combine(Directory.GetParent(Application.Current.DirectoryInfo.Resource.TrimEnd('/')).FullName, pair.Value.TrimStart('/'));
                }
            }
            return null;
        }

        internal static string GetXmlFilePathFromResources()
        {
            string folder = "xml";
            var xmlDirectory = new DirectoryInfo(Path.Combine(Application.Current.DirectoryInfo.Resource, folder));
            // GetFiles throws DirectoryNotFoundException when the xml folder does not exist.
            FileInfo[] files = xmlDirectory.GetFiles("*.xml");
            // Only an unambiguous single file is used; zero files or several files both give null.
            if (files.Length == 1)
            {
                return Path.Combine(xmlDirectory.FullName, files[0].ToString());
            }
            return null;
        }
    }
}
