/*
 * Keeps the app's settings as dotted keys in a static dictionary and saves them as XML, where
 * every key segment but the last becomes a nested element and the last becomes an attribute.
 * GetConfig reads that XML back into the same dotted form, but only from the roaming
 * application-data file, so a save that must be read back should use ConfigFileName. It also
 * formats a network interface's hardware address as colon-separated hex pairs.
 */
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System;

namespace WinLauncher
{
    class Global
    {
        //config will store the configuration for the app in key, value pairs
        public static Dictionary<string, string> Config = new Dictionary<string, string> {
            {"Configuration.Server.proto", string.Empty },
            {"Configuration.Server.name", string.Empty },
            {"Configuration.Server.port", string.Empty }
        };

        // provide config file name using user profiles
        public static string ConfigFileName()
        {
            var roamingUserDataPath = System
                .Environment
                .GetFolderPath(System.Environment.SpecialFolder.ApplicationData);

            // Gives the roaming application-data folder plus \WinLauncher.xml, which is the file
            // GetConfig reads.
            return roamingUserDataPath + @"\WinLauncher.xml";
        }

        public static string ConfigFile()
        {
            string exePath =  System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            String filename = "config.xml";
            // Joins the running executable's directory with config.xml.
            return exePath + "\\" + filename;
        }

        // to save the configuration for the app, we need to create an xml document from the key, value pairs.
        public static void SaveConfig(Dictionary<string, string> options, string filename)
        {
            var settings = new XmlWriterSettings();
            settings.Indent = true; 

            using (XmlWriter writer = XmlWriter.Create(filename, settings))
            {
                writer.WriteStartDocument();

                // Stack of the element names currently open, outermost first, so consecutive keys
                // that share a prefix are written into the same element.
                List<string> elements = new List<string>();
                foreach (string entry in options.Keys)
                {
                    string value = options[entry];
                    string[] path = entry.Split('.');
                    int i = 0;
                    // Counts the leading segments of this key that match the open elements. After
                    // Configuration.Server.proto, the key Configuration.Server.name matches both,
                    // so i ends at 2.
                    foreach (string previous in elements)
                    {
                        if (path[i].Equals(previous))
                        {
                            i++;
                        }
                    }
                    // Closes open elements deeper than the shared prefix, innermost first.
                    for (int popCount = elements.Count; popCount > i; popCount--)
                    {
                        writer.WriteEndElement();
                        elements.RemoveAt(elements.Count - 1);
                    }
                    // Opens elements for the remaining segments except the last, which names the
                    // attribute. A key needs at least one dot so that an element is open to hold
                    // it.
                    for (; i < path.Length - 1; i++)
                    {
                        writer.WriteStartElement(path[i]);
                        elements.Add(path[i]);
                    }
                    // Attributes must come before any child element starts, so keys sharing a
                    // prefix should be adjacent and come before deeper keys under it.
                    writer.WriteAttributeString(path[path.Length - 1], value);
                }
                // Closes any elements still open.
                writer.WriteEndDocument();
            }
        }

        //converts xml document back into a more manageable dictionary (didnt know about xpath...)
        public static Dictionary<string, string> GetConfig()
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            try
            {
                using (XmlReader reader = XmlReader.Create(Global.ConfigFileName()))
                {
                    var path = new List<string>();
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // Depth is 0 for the root, so trimming the list to Depth entries
                                // drops closed elements and siblings, leaving only this element's
                                // ancestors.
                                path.RemoveRange(reader.Depth, path.Count - reader.Depth);
                                path.Add(reader.Name);
                                if (reader.HasAttributes && reader.MoveToFirstAttribute())
                                {
                                    do
                                    {
                                        // With <Configuration><Server proto="http"/>, the path is
                                        // Configuration, Server, so the key becomes
                                        // Configuration.Server.proto.
                                        string finalpath = string.Join(".", path) + "." + reader.Name;
                                        options[finalpath] = reader.Value;
                                    } while (reader.MoveToNextAttribute());
                                }
                                break;
                            case XmlNodeType.Whitespace:
                                break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A missing file or malformed XML yields null instead of a partial dictionary, so
                // callers must check for null.
                options = null;
            }
            return options;
        }
        public static string toMAC(string nocolons)
        {
            // Expects at least 12 characters, so "001A2B3C4D5E" becomes "00:1A:2B:3C:4D:5E".
            // Shorter input throws, and extra characters are dropped.
            return nocolons.Substring(0, 2) + ":" + nocolons.Substring(2, 2) + ":" + nocolons.Substring(4, 2) + ":" + nocolons.Substring(6, 2) + ":" + nocolons.Substring(8, 2) + ":" + nocolons.Substring(10, 2);
        }
        public static string GetPhysicalID(int index)
        {
            // index counts, in the order this call returns, the interfaces that have a physical
            // address, so loopback is skipped. An index past the end throws.
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.GetPhysicalAddress().GetAddressBytes().Length > 0).ToArray();
            // PhysicalAddress.ToString gives uppercase hex with no separators, which toMAC splits
            // into pairs.
            return toMAC(interfaces[index].GetPhysicalAddress().ToString());
        }
    }
}
