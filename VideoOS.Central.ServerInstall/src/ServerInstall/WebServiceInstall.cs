/*
 * Tracks which IIS web site hosts the product's virtual directory and lists the local IIS sites
 * through the IIS ADSI provider. The chosen site number is loaded from the registry value
 * "WebSite" at construction and written back whenever WebSiteID is set. IsWebServiceInstalled uses
 * that number to look up the virtual directory's path and checks for Web.config there. WebSites
 * returns SiteInfo entries for display, or null when IIS cannot be reached.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.IO;
using VideoOS.Central.Util;

namespace VideoOS.Central.ServerInstall
{
    /// <summary>
    /// Install the webservices
    /// </summary>
    internal class WebServiceInstall
    {
        /// <summary>
        /// Zero means no site has been chosen; it stays zero when the registry value is missing or
        /// not a number.
        /// </summary>
        internal int currentWebSiteID = 0;
        internal WebServiceInstall()
        {
            string id = Util.Util.ReadRegistryValue("WebSite");
            if (id != null)
            {
                try
                {
                    currentWebSiteID = Convert.ToInt32(id);
                }
                catch (Exception) { }
            }
        }
        internal int WebSiteID
        {
            get { return currentWebSiteID; }
            set {
                currentWebSiteID = value;
                // Each set is written to the registry; assigning currentWebSiteID directly is not.
                Util.Util.WriteRegistryValue("WebSite", currentWebSiteID.ToString());
            }
        }

        internal bool IsWebServiceInstalled()
        {
            if (currentWebSiteID == 0)
                return false;

            try
            {
                DirectoryEntry ADsIIS = new DirectoryEntry("IIS://localhost/W3SVC/" + currentWebSiteID + "/ROOT/" + CentralConstants.IISVirtualDirectory);
                string directory = (string)ADsIIS.Properties["Path"].Value;
                ADsIIS.Close();

                if (!Directory.Exists(directory))
                    return false;
                // Counts as installed only when the virtual directory's Path exists and contains
                // Web.config.
                return (File.Exists(directory + @"\Web.config"));
            }
            catch(Exception)
            {
                return false;
            }
        }

        internal ArrayList WebSites
        {
            get
            {
                DirectoryEntry w3svc;
                try
                {
                    w3svc = new DirectoryEntry("IIS://localhost/W3SVC");// IIS Service
                }
                catch (Exception)
                {
                    return null;
                }

                ArrayList sites = new ArrayList();

                DirectoryEntry site;
                if (w3svc == null || w3svc.Children== null)
                    return null;

                try
                {
                    foreach (Object child in w3svc.Children)
                    {
                        site = null;
                        if (child is DirectoryEntry)
                            site = child as DirectoryEntry;
                        else
                            continue;

                        // Only children whose schema class is IIsWebServer are sites, and their
                        // Name is the numeric site id.
                        if (site != null && site.SchemaClassName == "IIsWebServer") // DirectoryEntry point to a IIS Server
                        {
                            try
                            {
                                // A site whose bindings, comment or numeric name cannot be read
                                // this way is skipped by the inner catch.
                                string siteserverbindings = (string)site.Properties["ServerBindings"].Value;
                                string sitename = (string)site.Properties["ServerComment"].Value;
                                if (sitename == null)
                                    sitename = "";
                                if (siteserverbindings != null)
                                {
                                    int id = Convert.ToInt32(site.Name);
                                    // Trim(':') strips colons at both ends, so ":80:" becomes
                                    // "80", the port that ToString shows.
                                    sites.Add(new SiteInfo(id, sitename, siteserverbindings.Trim(':')));
                                }
                            }
                            catch (Exception) { }
                        }
                    } // end foreach
                }
                catch (Exception)
                {
                }
                // If enumeration fails partway, the sites collected so far are still returned.
                return sites;
            }
        } // end WebSites property
    } // end class WebServiceInstall

    internal class SiteInfo
    {
        internal int id;
        internal string name;
        internal string port;
        internal SiteInfo(int id, string name, string port)
        {
            this.id = id;
            this.name = name;
            this.port = port;
        }
        public override string ToString()
        {
            // For example, "Default Web Site, port=80".
            return name + ", port=" + port;
        }
    }
}
