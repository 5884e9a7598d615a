/*
 * Collects hardware details through WMI queries and writes them to an XML file. The public
 * ExtractInformation fills a shared dictionary that maps a category name (SYSTEM, CPU, NETWORK) to
 * property/value pairs. It calls the private overload once per property, so each property costs
 * its own WMI query. MakeXMLFile then walks that dictionary and nests each category under
 * LICENSE/INFORMATION, so it must be called after ExtractInformation to write any values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Xml;

namespace BraviMex
{
    public class InformationExtractor
    {
        /// <summary>
        /// Writes LICENSE, then INFORMATION, then one element per category, each holding one child
        /// element per property; property names become element names as they stand.
        /// </summary>
        public void MakeXMLFile(string outputFileName)
        {
            string category = "SYSTEM";

            using (XmlWriter xmlWriter = XmlWriter.Create(outputFileName))
            {
                // Write XML data.
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("LICENSE");
                xmlWriter.WriteStartElement("INFORMATION");
                // The first category element is opened before the loop, so an empty dictionary
                // still yields an empty SYSTEM element, and a first key other than SYSTEM would
                // leave an extra empty SYSTEM element.
                xmlWriter.WriteStartElement(category);
                foreach (KeyValuePair<string, IDictionary<string, object>> k in _extractedInformation)
                {
                    // A new element starts only when the key differs from the open one; with keys
                    // SYSTEM, CPU, NETWORK this closes SYSTEM on reaching CPU and CPU on reaching
                    // NETWORK.
                    if (category != k.Key)
                    {
                        xmlWriter.WriteEndElement();
                        category = k.Key;
                        xmlWriter.WriteStartElement(category);
                    }
                    foreach (KeyValuePair<string, object> l in k.Value)
                    {
                        if (l.Value != null)
                        {
                            // Delete whitespaces.
                            string output = l.Value.ToString().Trim();
                            xmlWriter.WriteElementString(l.Key, output);
                        }
                        else
                        {
                            // A null value, such as a WMI property that no returned object
                            // supplied, is written as "Unsupported" rather than as an empty
                            // element.
                            xmlWriter.WriteElementString(l.Key, "Unsupported");
                        }
                    }
                }

                // Closes the last open category, then INFORMATION and LICENSE in turn.
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();
                xmlWriter.Flush();
                xmlWriter.Close();
            }
        }


        /// <summary>
        /// Clearing first lets the method run again; without it the Add calls below would throw on
        /// the existing category keys. Each category gets its own fresh dictionary.
        /// </summary>
        public void ExtractInformation()
        {
            object temp = null;
            _extractedInformation.Clear();
            IDictionary<string, object> extractedDictionary = new Dictionary<string, object>();


            // SYSTEM
            ExtractInformation("Select * from Win32_ComputerSystem","Manufacturer", out temp);
            // The private overload resets temp to null on every call, so a value never carries
            // over from the previous property.
            extractedDictionary.Add("Manufacturer", temp);
            ExtractInformation("Select * from Win32_ComputerSystem", "Model", out temp);
            extractedDictionary.Add("Model", temp);

            _extractedInformation.Add("SYSTEM", extractedDictionary);


            extractedDictionary = new Dictionary<string, object>();

            // CPU
            ExtractInformation("Select * from Win32_Processor", "Description", out temp);
            extractedDictionary.Add("Description", temp);
            ExtractInformation("Select * from Win32_Processor", "ProcessorId", out temp);
            extractedDictionary.Add("ProcessorId", temp);
            ExtractInformation("Select * from Win32_Processor", "ProcessorType", out temp);
            extractedDictionary.Add("ProcessorType", temp);
            ExtractInformation("Select * from Win32_Processor", "Revision", out temp);
            extractedDictionary.Add("Revision", temp);
            ExtractInformation("Select * from Win32_Processor", "Manufacturer", out temp);
            extractedDictionary.Add("Manufacturer", temp);
            ExtractInformation("Select * from Win32_Processor", "NumberOfCores", out temp);
            extractedDictionary.Add("NumberOfCores", temp);
            ExtractInformation("Select * from Win32_Processor", "NumberOfLogicalProcessors", out temp);
            extractedDictionary.Add("NumberOfLogicalProcessors", temp);

            _extractedInformation.Add("CPU", extractedDictionary);


            extractedDictionary = new Dictionary<string, object>();

            // NETWORK
            ExtractInformation("Select * from Win32_NetworkAdapterConfiguration", "MacAddress", out temp);

            // A null here means no IP-enabled adapter reported a MAC address through WMI.
            if (temp != null)
            {
                extractedDictionary.Add("MacAddress", temp);
            }
            else  //  Try another method to get MAC Address. It doesn't support virtual machine.
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                bool interfaceFound = false;
                string MacAddress = "";

                // Takes the first interface whose type name contains Ethernet or Wireless, for
                // example Ethernet or Wireless80211, and stops after it; every other interface is
                // skipped.
                foreach (NetworkInterface i in interfaces)
                {
                    if (i.NetworkInterfaceType.ToString().Contains("Ethernet") || i.NetworkInterfaceType.ToString().Contains("Wireless"))
                    {
                        interfaceFound = true;
                    }
                    else
                    {
                       continue;
                    }
                    string tempMacAddress = i.GetPhysicalAddress().ToString();
                    // The physical address string is bare hex digits read in pairs; a colon
                    // follows only the pairs at k = 0 to 8, so "001A2B3C4D5E" becomes
                    // "00:1A:2B:3C:4D:5E" with no trailing colon.
                    for (int k = 0; k < tempMacAddress.Length; k += 2)
                    {
                        MacAddress += tempMacAddress.Substring(k, 2);
                        if (k < 10)
                        {
                            MacAddress += ":";
                        }
                    }
                    break;
                }
                // An interface that matched but has an empty address still sets interfaceFound and
                // stores an empty string; the fixed literal is written only when no interface
                // matched.
                if (interfaceFound)
                {
                    extractedDictionary.Add("MacAddress", MacAddress);
                }
                else
                {
                    extractedDictionary.Add("MacAddress", "NO:EN:AB:LE:DM:AC");
                }
            }

            _extractedInformation.Add("NETWORK", extractedDictionary);
        }

        /// <summary>
        /// Runs the query and reads one property from each returned object, so with several objects
        /// the last one wins; value stays null when the query returns nothing.
        /// </summary>
        private void ExtractInformation(string query, string property, out object value)
        {
            value = null;
            using (ManagementObjectSearcher mos = new ManagementObjectSearcher(query))
            {
                using (ManagementObjectCollection moc = mos.Get())
                {
                    foreach (ManagementObject mo in moc)
                    {
                        // For MAC Address, IPEnabled must to be true value
                        try
                        {
                            if (property == "MacAddress")
                            {
                                // Adapters without IP enabled are skipped, so their MAC cannot
                                // overwrite one from an enabled adapter; a null IPEnabled would
                                // fail the cast and land in the catch.
                                if ((bool)mo["IPEnabled"] == true)
                                {
                                    value = mo[property];
                                }
                            }
                            else
                            {
                                value = mo[property];
                            }
                        }
                        catch
                        {
                            // Any failure reading the property, such as a name the class lacks,
                            // records "Unknown", though a later object in the loop can still
                            // replace it.
                            value = "Unknown";
                        }
                        finally 
                        {
                            // Disposes each object right after it is read, whether or not reading
                            // succeeded.
                            mo.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps category name to property/value pairs; ExtractInformation fills it and MakeXMLFile
        /// reads it in enumeration order, expecting all entries of one category to arrive together.
        /// </summary>
        private IDictionary<string, IDictionary<string, object>> _extractedInformation 
            = new Dictionary<string, IDictionary<string, object>>();
    }
}
