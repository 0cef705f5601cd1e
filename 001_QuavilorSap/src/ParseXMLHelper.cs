/*
 * Reads the profile configuration XML with LINQ to XML. Each profile_list element becomes a
 * ProfileInfo, with transports, features and service channels parsed by name into enums. The
 * overloads without a path read the file embedded in the assembly under a name built from the
 * executing assembly's name. Only the ProfileInfo objects are built eagerly; their transport,
 * feature and channel sequences stay deferred queries over the loaded document. So an unknown
 * enum name or a missing child element throws when that sequence is enumerated, not when the file
 * is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Quavilor.Sap
{
    internal static class ParseXMLHelper
    {
        public static ProfileInfo GetProfileInfo(string profileID)
        {
            return GetProfileInfo(GetXmlFilePathFromResources(), profileID);
        }

        public static ProfileInfo GetProfileInfo(string xmlPath, string profileID)
        {
            // A profile_list missing its name, role, id or version attribute throws
            // NullReferenceException while the list is built, because .Value is read on a null
            // attribute.
            var xmlDocument = Load(xmlPath);

            // Feature tokens are space-separated names without the prefix. For example, "DATA
            // FILE_TRANSFER" becomes FEATURE_DATA and FEATURE_FILE_TRANSFER, and any feature whose
            // numeric value is 0 is dropped. Enum.Parse is case-sensitive and throws on an unknown
            // name.
            var profileLists = xmlDocument.Descendants("profile_list")
                .Select(p => new ProfileInfo
                {
                    Name = p.Attribute("name").Value,
                    Role = p.Attribute("role").Value,
                    ID = p.Attribute("id").Value,
                    Version = p.Attribute("version").Value,
                    SupportedTransports = p.Element("supported_transport_list").Descendants("type")
                        .Select(x => (TransportTypes) Enum.Parse(typeof(TransportTypes), x.Value)),

                    SupportedFeatures =
                        p.Element("supported_MSEAP_feature").Value
                            .Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => (FeatureTypes) Enum.Parse(typeof(FeatureTypes), "FEATURE_" + x))
                            .Where(i => i != 0),
                    ServiceChannels = p.Elements("service_channel_list")
                        .SelectMany(y => y.Elements("service_channel").Select(x => new ServiceChannelInfo
                        {
                            ID = x.Attribute("id").Value,
                            DataRate = (ChannelDataRate) Enum.Parse(typeof(ChannelDataRate),
                                x.Element("datarate").Value),
                            Priority = (ChannelPriority) Enum.Parse(typeof(ChannelPriority),
                                x.Element("priority").Value),
                            Reliability = x.Element("reliability").Value
                        }))
                }).ToList();
            // Returns the first profile whose ID equals profileID by ordinal, case-sensitive
            // comparison, or null when none does.
            return profileLists.Where(p => p.ID.Equals(profileID)).FirstOrDefault();
        }

        public static IEnumerable<string> GetProfilesNames()
        {
            return GetProfilesNames(GetXmlFilePathFromResources());
        }

        public static IEnumerable<string> GetProfilesNames(string xmlPath)
        {
            var xmlDocument = Load(xmlPath);
            // Deferred query: the ids are read only when the caller enumerates, and a profile_list
            // without an id attribute throws at that point.
            var names = xmlDocument.Descendants("profile_list").Select(x => x.Attribute("id").Value);
            return names;
        }

        /// <summary>
        /// A name from GetXmlFilePathFromResources is read from this assembly's embedded
        /// resources; any other path is loaded as a file.
        /// </summary>
        private static XDocument Load(string xmlPath)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(xmlPath))
                return stream != null ? XDocument.Load(stream) : XDocument.Load(xmlPath);
        }

        internal static string GetXmlFilePathFromManifest()
        {
            Assembly assemblyOfCurrentExecutingCode = Assembly.GetExecutingAssembly();

            // Builds a name such as MyAssembly.Resources.SAP_Manifest.xml from the executing
            // assembly's simple name.
            return $"{assemblyOfCurrentExecutingCode.GetName().Name}.Resources.SAP_Manifest.xml";
        }

        internal static string GetXmlFilePathFromResources()
        {
            Assembly assemblyOfCurrentExecutingCode = Assembly.GetExecutingAssembly();

            // Builds a name such as MyAssembly.Resources.SAP_Profile_Config.xml, the embedded
            // resource that the parameterless overloads read.
            return $"{assemblyOfCurrentExecutingCode.GetName().Name}.Resources.SAP_Profile_Config.xml";
        }
    }
}
